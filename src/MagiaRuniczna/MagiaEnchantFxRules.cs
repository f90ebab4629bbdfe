/*
 * Holds the catalogue of rune effects and the pure rules built on it. The static constructor
 * registers each effect Def in an ordered list and an id dictionary. It then points retired ids at
 * their replacements, so older saved ids still resolve through Find. Options, Legacy and Default
 * choose a slot's effects from the list by rune and scope, while Moved and Migrate map saved slots
 * onto effects that changed rune or option. The level, cost, refund and carry helpers do plain
 * arithmetic, and the SelfTest methods check the catalogue's shape and these rules and return any
 * failures as one text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Czyste reguły katalogu efektów run: efekty, zakresy i przeliczenia.
    /// </summary>
    internal static class MagiaEnchantFxRules
    {
        // ---- zakresy magii ----
        internal const int ScopeWeapon = 1;
        /// <summary>
        /// Scopes 1 to 3 are the enchantable slots that SelfTest walks and Migrate accepts;
        /// ScopeTool (4) lies outside that range, so Migrate refuses tool slots.
        /// </summary>
        internal const int ScopeArmour = 2;
        internal const int ScopeJewel = 3;
        /// <summary>
        /// 0.40.585: narzędzie (siekiera/kilof, kosa/motyka), bez poziomów.
        /// </summary>
        internal const int ScopeTool = 4;

        /// <summary>
        /// Kilof Isaz: broń (Szron) i narzędzie mają DWA osobne zaklęcia —
        /// oba z tej samej runy.
        /// </summary>
        internal const string IsazPick = "isaz.narzedzie.lodowy_kilof";

        /// <summary>Motyka/kosa Jera: bronie Jera zostają przy Łowach.</summary>
        internal const string JeraPlon = "jeran.narzedzie.plon";
        /// <summary>
        /// Levels run from 1 to MaxLevel. Clamp and the three-element V, V2 and Txt arrays are
        /// written for exactly three levels.
        /// </summary>
        internal const int MaxLevel = 3;
        /// <summary>Efekty bez poziomów mają zawsze poziom II.</summary>
        internal const int FixedLevel = 2;
        internal const int DataVersion = 2;
        /// <summary>
        /// With these defaults CostTo charges 0 for P1, 5 for P2 and 12 for P3, so SpentAfterRetune
        /// allows at most 5 + 12 = 17 for an effect at P3.
        /// </summary>
        internal const int CostP2Default = 5;
        internal const int CostP3Default = 12;
        internal const int RetuneCostDefault = 2;
        /// <summary>
        /// Refund keeps at most this share of what was spent. With 0.5, a spent 5 gives
        /// floor(2.5001) = 2.
        /// </summary>
        internal const float RefundShareDefault = 0.5f;
        /// <summary>Limit udźwigu z zaklęć (części zbroi + amulet + pierścień).</summary>
        internal const float EnchantCarryCapDefault = 500f;
        /// <summary>Limit udźwigu całkowitego.</summary>
        internal const float TotalCarryCapDefault = 1450f;
        /// <summary>
        /// PartsCarry adds only the four largest part values, so a fifth part never adds carry
        /// weight.
        /// </summary>
        internal const int CarryPartsMax = 4;
        internal const float StaminaRegenCap = 0.5f;
        /// <summary>Maks. sumaryczna prędkość ze wszystkich zaklęć (0,2 = +20%).</summary>
        internal const float SpeedCap = 0.2f;
        /// <summary>Po ilu sekundach biegu „droga” działa w pełni.</summary>
        internal const float RoadAfterSeconds = 30f;

        /// <summary>
        /// Rune indices 0 to 23. RuneCount (24) is the loop bound in the self-tests and the upper
        /// range check in Migrate. Slug maps the same numbers to text, and the Old calls that use
        /// plain numbers (0 to 12) mean these same runes.
        /// </summary>
        internal const int Sowilo = 0, Wunjo = 1, Hagalaz = 2, Othala = 3, Berkano = 4, Isaz = 5,
            Jeran = 6, Eihwaz = 7, Kenaz = 8, Raidho = 9, Fehu = 10, Tiwaz = 11, Ansuz = 12,
            Algiz = 13, Mannaz = 14, Uruz = 15, Thurisaz = 16, Naudiz = 17, Laguz = 18,
            Ingwaz = 19, Dagaz = 20, Gebo = 21, Ehwaz = 22, Pertho = 23, RuneCount = 24;

        /// <summary>
        /// EihwazSaveOld is not registered as a Def. The static constructor maps it onto the
        /// Brzemię cisu entry, so saves using it still resolve.
        /// </summary>
        internal const string EihwazSaveOld = "eihwaz.bizuteria.cis";
        internal const float EihwazClimbCut = 0.30f;
        internal const string EihwazRoot = "eihwaz.bron.korzen";
        internal const string EihwazStrike = "eihwaz.bron.wytrwaly_cios";
        internal const string EihwazBast = "eihwaz.bron.lyko";
        internal const string EihwazHardBast = "eihwaz.zbroja.twarde_lyko";
        internal const string EihwazPack = "eihwaz.zbroja.juczny_szlak";
        internal const string EihwazFall = "eihwaz.zbroja.miekkie_ladowanie";
        internal const string EihwazBurden = "eihwaz.bizuteria.brzemie_cisu";
        internal const string EihwazClimb = "eihwaz.bizuteria.zwinnosc_cisu";
        internal const string EihwazSpell = "eihwaz.bizuteria.wytrwalosc_cisu";

        /// <summary>
        /// Most of these Raidho ids are retired; Removed592 and Removed598 alias them onto Miękkie
        /// lądowanie, Zawieszenie or Przeskok, and only those three are registered.
        /// </summary>
        internal const string RaidhoDash = "raidho.bron.zryw";
        internal const string RaidhoVictor = "raidho.bron.oddech_zwyciezcy";
        internal const string RaidhoArmed = "raidho.bron.bieg_z_orezem";
        internal const string RaidhoBreath = "raidho.zbroja.oddech_drogi";
        internal const string RaidhoMarch = "raidho.zbroja.dlugi_marsz";
        internal const string RaidhoWander = "raidho.zbroja.wedrowiec";
        internal const string RaidhoLeap = "raidho.zbroja.susy";
        internal const string RaidhoTraveler = "raidho.bizuteria.podroznik";
        internal const string RaidhoRoad = "raidho.bizuteria.droga_bez_konca";
        internal const string RaidhoSpell = "raidho.bizuteria.szybkie_migniecie";
        internal const string RaidhoHang = "raidho.bron.zawieszenie";
        internal const string RaidhoJump = "raidho.bizuteria.przeskok";
        /// <summary>
        /// UruzWound is the only Uruz weapon id that the Moves table sends to Naudiz. UruzWrath and
        /// UruzBull are linked by a Removed591 pair.
        /// </summary>
        internal const string UruzWound = "uruz.bron.rana_tura";
        internal const string UruzBull = "uruz.bron.byczy_cios";
        internal const string UruzWrath = "uruz.bron.gniew_tura";
        /// <summary>
        /// The three Pertho ids are moved by Exact entries in Moves: a Pertho slot moves only when
        /// it holds exactly one of these ids (or the new id), not when it is empty.
        /// </summary>
        internal const string PerthoCoins = "pertho.bron.bogactwo";
        internal const string PerthoHarvest = "pertho.bron.zniwa";
        internal const string PerthoTrade = "pertho.bizuteria.handel";
        internal const string EihwazSwim = "eihwaz.zbroja.plywak";
        internal const string NaudizWound = "naudiz.bron.rana";
        /// <summary>
        /// FehuCoinsOld, JeraHarvestOld and FehuTradeOld hold the same strings as FehuCoins,
        /// JeraHarvest and FehuTrade, so both names address one dictionary key. The Removed595 pair
        /// makes that Jera key resolve to Łowy.
        /// </summary>
        internal const string FehuCoinsOld = "fehu.bron.bogactwo";
        internal const string JeraHarvestOld = "jeran.bron.zniwa";
        internal const string FehuTradeOld = "fehu.bizuteria.handel";
        internal const string LaguzSwimOld = "laguz.zbroja.plywak";
        internal const string LaguzDry = "laguz.zbroja.suchy";

        // 0.40.591: konsolidacja katalogu Uruz/Eihwaz w broni, zbroi i biżuterii.
        internal const string UruzMight = "uruz.zbroja.sila_tura";
        internal const string UruzNeck = "uruz.zbroja.twardy_kark";
        internal const string UruzBrawn = "uruz.zbroja.krzepa";
        internal const string UruzHide = "uruz.bizuteria.skora_tura";
        internal const string UruzHeart = "uruz.bizuteria.serce_tura";
        internal const string UruzShoulders = "uruz.bizuteria.barki_tura";
        internal const string FehuCoins = "fehu.bron.bogactwo";
        internal const string JeraHarvest = "jeran.bron.zniwa";
        internal const string FehuTrade = "fehu.bizuteria.handel";
        internal const string PerthoCraft = "pertho.bizuteria.jakosc";
        // Aliasy starszych opcji nadal działają przy odczycie zapisu.
        internal const string DagazDawnOld = "dagaz.bron.swit";
        internal const string DagazBrzask = "dagaz.bron.brzask";
        internal const string JeraHunt = "jeran.bron.lowy";
        internal const string IngwazStoreOld = "ingwaz.zbroja.spichrz";
        internal const string IngwazBuilder = "ingwaz.zbroja.budowniczy";
        internal const string EhwazChargeOld = "ehwaz.bron.szarza";
        internal const string EhwazConfuse = "ehwaz.bron.zamet";
        internal const string EhwazLightOld = "ehwaz.zbroja.lekka_zbroja";
        internal const string EhwazDominate = "ehwaz.zbroja.dominacja";
        internal const string WunjoJoyOld = "wunjo.bron.radosc_walki";
        internal const string WunjoWild = "wunjo.bron.zew_dziczy";
        internal const string AlgizGuardOld = "algiz.bron.straz";
        internal const string AlgizWary = "algiz.bron.ostroznosc";
        internal const string AlgizArrowsOld = "algiz.zbroja.oslona_pociski";
        internal const string AlgizPets = "algiz.zbroja.sila_chowancow";
        internal const string AlgizShieldOld = "algiz.bizuteria.tarcza";
        internal const string AlgizBats = "algiz.bizuteria.nietoperze";
        internal const string HagalazWeatherOld = "hagalaz.bizuteria.bez_pogody";
        internal const string HagalazSummon = "hagalaz.bizuteria.dlugie_wezwanie";
        internal const string EhwazRideOld = "ehwaz.bizuteria.jezdziec";
        internal const string EhwazSteal = "ehwaz.bizuteria.odebrane_zycie";
        internal const string ThurisazKnockOld = "thurisaz.bron.odrzut";
        internal const string ThurisazSplash = "thurisaz.bron.rozprysk";
        internal const string IngwazToolsOld = "ingwaz.bron.narzedzia";
        internal const string IngwazDrop = "ingwaz.bron.wysyp";
        internal const string IngwazVein = "ingwaz.narzedzie.zyla";
        internal const string IsazAuraOld = "isaz.bizuteria.aura_lodu";
        internal const string IsazShackles = "isaz.bizuteria.lodowe_okowy";

        internal const string RaidhoFall = "raidho.zbroja.miekkie_ladowanie";
        internal const string OthalaArrows = "othala.bizuteria.oslona_pociski";
        internal const string OthalaHearthOld = "othala.bizuteria.ognisko";
        internal const string WunjoCalm = "wunjo.bizuteria.spokoj_dziczy";
        internal const string WunjoStaminaOld = "wunjo.bizuteria.wytrzymalosc";
        internal const string NaudizLeech = "naudiz.bron.kradziez_zycia";
        /// <summary>
        /// Equals the value stored at every level of the Miękkie lądowanie entry, so half of the
        /// fall damage is cut whatever the level.
        /// </summary>
        internal const float RaidhoFallCut = 0.5f;
        internal const float OthalaArrowCut = 0.30f;

        /// <summary>
        /// Each pair is {retired id, replacement id}. The static constructor points the retired
        /// id's dictionary key at the replacement's Def, and SelfTest591 checks that no Def in
        /// s_all still carries the retired id. A replacement may itself be an alias: EihwazClimb
        /// already points at Brzemię cisu when this table is read.
        /// </summary>
        internal static readonly string[][] Removed591 = new[]
        {
            new[] {UruzWrath, UruzBull}, new[] {UruzNeck, UruzMight}, new[] {UruzBrawn, UruzMight},
            new[] {NaudizWound, NaudizLeech}, new[] {WunjoStaminaOld, WunjoCalm},
            new[] {EihwazStrike, EihwazRoot}, new[] {EihwazBast, EihwazRoot},
            new[] {EihwazHardBast, EihwazSwim}, new[] {EihwazFall, EihwazSwim},
            new[] {EihwazSpell, EihwazClimb},
            new[] {OthalaHearthOld, OthalaArrows}
        };
        /// <summary>
        /// Same {retired, replacement} shape. These pairs fold the Eihwaz pack, two Uruz jewels and
        /// four Raidho armour options onto Pływak, Skóra tura and Miękkie lądowanie.
        /// </summary>
        internal static readonly string[][] Removed592 = new[]
        {
            new[] { EihwazPack, EihwazSwim },
            new[] { UruzHeart, UruzHide },
            new[] { UruzShoulders, UruzHide },
            new[] { RaidhoBreath, RaidhoFall }, new[] { RaidhoMarch, RaidhoFall },
            new[] { RaidhoWander, RaidhoFall }, new[] { RaidhoLeap, RaidhoFall }
        };
        /// <summary>
        /// Same {retired, replacement} shape. Every replacement here is a legacy entry or a
        /// non-legacy Add registered in the static constructor.
        /// </summary>
        internal static readonly string[][] Removed595 = new[]
        {
            new[] { DagazDawnOld, DagazBrzask }, new[] { JeraHarvestOld, JeraHunt },
            new[] { IngwazStoreOld, IngwazBuilder }
        };
        /// <summary>
        /// Same {retired, replacement} shape. SelfTest596 checks that each replacement is the only,
        /// legacy option of its slot.
        /// </summary>
        internal static readonly string[][] Removed596 = new[]
        {
            new[] { EhwazChargeOld, EhwazConfuse }, new[] { EhwazLightOld, EhwazDominate },
            new[] { WunjoJoyOld, WunjoWild },
            new[] { AlgizGuardOld, AlgizWary }, new[] { AlgizArrowsOld, AlgizPets },
            new[] { AlgizShieldOld, AlgizBats }, new[] { HagalazWeatherOld, HagalazSummon }
        };
        /// <summary>
        /// Same {retired, replacement} shape. SelfTest597 checks these replacements together with
        /// the Ingwaz tool entry.
        /// </summary>
        internal static readonly string[][] Removed597 = new[]
        {
            new[] { EhwazRideOld, EhwazSteal }, new[] { ThurisazKnockOld, ThurisazSplash },
            new[] { IngwazToolsOld, IngwazDrop }, new[] { IsazAuraOld, IsazShackles }
        };

        /// <summary>
        /// Same {retired, replacement} shape. The three Raidho weapon ids collapse onto Zawieszenie
        /// and the three Raidho jewel ids onto Przeskok.
        /// </summary>
        internal static readonly string[][] Removed598 = new[]
        {
            // 0.40.598: broń Raidho — Zawieszenie, biżuteria Raidho — Przeskok.
            new[] { RaidhoDash, RaidhoHang }, new[] { RaidhoVictor, RaidhoHang },
            new[] { RaidhoArmed, RaidhoHang },
            new[] { RaidhoTraveler, RaidhoJump }, new[] { RaidhoRoad, RaidhoJump },
            new[] { RaidhoSpell, RaidhoJump }
        };

        /// <summary>Jeden efekt katalogu.</summary>
        internal sealed class Def
        {
            /// <summary>
            /// Id is the dictionary key and save value. Name, Lore and What are the text that
            /// Describe joins together. Rune and Scope name the slot that Options and Allowed match
            /// against.
            /// </summary>
            internal string Id, Name, Lore, What;
            internal int Rune, Scope;
            internal float[] V;        // 3 poziomy (P1..P3) efektu liczbowego
            internal float[] V2;       // drugi suwak — niezależny od V
            internal string[] Txt;     // 3 poziomy tekstu
            /// <summary>
            /// Legacy marks a slot's standard entry. Options lists it first, and Legacy() and
            /// Default() return it ahead of any other option. Every entry made through Old is
            /// Legacy.
            /// </summary>
            internal bool Legacy;
            /// <summary>
            /// Add sets Leveled from whether a value array was given. The static constructor clears
            /// it afterwards for some entries, so V can be present while Leveled is false.
            /// </summary>
            internal bool Leveled;     // true: ma swoją treść poziomu
            /// <summary>
            /// Allowed rejects a Spell entry in any slot but jewellery, and SelfTest lists any
            /// Spell entry that is registered outside ScopeJewel.
            /// </summary>
            internal bool Spell;       // wzmacnia czar runy, płacony jak dotąd
            // udźwig sumuje się z innym udźwigiem na tej samej postaci
            internal bool Sum;
            // jedyny efekt w swoim slocie
            internal bool Single;
            /// <summary>
            /// The level is clamped first, so level 0 reads P1, level 5 reads P3, and a missing
            /// array yields 0 (or "" for text) instead of throwing.
            /// </summary>
            internal float Val(int level) { return V != null ? V[MagiaEnchantFxRules.Clamp(level) - 1] : 0f; }
            internal float Val2(int level) { return V2 != null ? V2[MagiaEnchantFxRules.Clamp(level) - 1] : 0f; }
            internal string LevelText(int level) { return Txt != null ? Txt[MagiaEnchantFxRules.Clamp(level) - 1] : ""; }
        }
        /// <summary>
        /// Holds each registered Def once, in registration order. That order decides which legacy
        /// entry Legacy() finds first and the order that Options returns.
        /// </summary>
        private static readonly List<Def> s_all = new List<Def>(96);
        /// <summary>
        /// Ordinal keys. Besides every real id it holds the retired ids as aliases, so several keys
        /// share one Def and it has more entries than s_all.
        /// </summary>
        private static readonly Dictionary<string, Def> s_byId = new Dictionary<string, Def>(StringComparer.Ordinal);
        internal static IList<Def> All { get { return s_all; } }
        /// <summary>
        /// A null id returns null before the dictionary is touched; Dictionary.TryGetValue throws
        /// on a null key.
        /// </summary>
        internal static Def Find(string id) { Def d; return id != null && s_byId.TryGetValue(id, out d) ? d : null; }

        private static Def Add(int rune, int scope, string id, string name, string lore, string what, bool legacy, float[] v, string[] txt)
        {
            // Leveled is derived here as v != null. Callers that want a value with no levels reset
            // it on the returned Def.
            Def d = new Def
            {
                Id = id, Rune = rune, Scope = scope, Name = name,
                Lore = lore, What = what, Legacy = legacy,
                V = v, Txt = txt, Leveled = v != null
            };
            // Re-adding an id would replace the dictionary entry while s_all kept both Defs, so
            // each id must be registered only once.
            s_all.Add(d); s_byId[id] = d; return d;
        }
        /// <summary>
        /// F and T build the three-level arrays (P1, P2, P3) used by Add.
        /// </summary>
        private static float[] F(float a, float b, float c) { return new[] { a, b, c }; }
        private static string[] T(string a, string b, string c) { return new[] { a, b, c }; }
        /// <summary>
        /// Builds the id as rune slug.scope slug.slug. For example, Old(Raidho, ScopeWeapon,
        /// "zawieszenie") gives "raidho.bron.zawieszenie", which is RaidhoHang. These entries are
        /// Legacy with no values, so Leveled is false and What is empty.
        /// </summary>
        private static void Old(int rune, int scope, string slug, string name, string lore)
        {
            Add(rune, scope, Slug(rune) + "." + ScopeSlug(scope) + "." + slug, name, lore, "", true, null, null);
        }

        /// <summary>
        /// A static field initializer, so it is filled before the static constructor body runs.
        /// Keep stops a move when the saved id equals it. Any moves every other saved value,
        /// including none. Exact moves only a saved OldId or NewId. With neither flag, an empty
        /// slot also moves.
        /// </summary>
        internal static readonly Move[] Moves = {
            new Move { From = Laguz, Scope = ScopeArmour, OldId = LaguzSwimOld, To = Eihwaz, NewId = EihwazSwim, Any = true, Keep = LaguzDry },
            new Move { From = Uruz, Scope = ScopeWeapon, OldId = UruzWound, To = Naudiz, NewId = NaudizLeech },
            new Move { From = Pertho, Scope = ScopeWeapon, OldId = PerthoCoins, To = Fehu, NewId = FehuCoins, Exact = true },
            new Move { From = Pertho, Scope = ScopeWeapon, OldId = PerthoHarvest, To = Jeran, NewId = JeraHunt, Exact = true },
            new Move { From = Pertho, Scope = ScopeJewel, OldId = PerthoTrade, To = Fehu, NewId = FehuTrade, Exact = true }
        };

        /// <summary>
        /// Registration comes first and aliasing last. Each alias line reads s_byId[replacement]
        /// with the indexer, which throws if that id was never registered, and a throw here fails
        /// type initialization.
        /// </summary>
        static MagiaEnchantFxRules()
        {
            // Eihwaz: broń Korzeń, biżuteria Brzemię cisu.
            Add(Eihwaz, ScopeWeapon, EihwazRoot, "Korzeń", "Cis wypuszcza korzenie spod stóp wroga.", "Szansa, że trafiony cel nie ruszy się z miejsca; ten sam cel najwyżej raz na 8 s, boss 1/3 szansy i 0,7 s.", true, F(0.12f, 0.20f, 0.28f), T("12%, 2 s", "20%, 2 s", "28%, 3 s")).V2 = F(2f, 2f, 3f);
            // All three levels hold 150, so the carry bonus is the same whatever the stored level.
            Def burden = Add(Eihwaz, ScopeJewel, EihwazBurden, "Brzemię cisu", "Cis dźwiga ciężar wraz z Tobą.", "Udźwig +150 (stała wartość). Z zbroją Uruz pod limitem zaklęć; dwa te same efekty biżuterii nie stackują. Rodzaje biżuterii różnią się tylko pojemnością Y.", true, F(150f, 150f, 150f), T("+150", "+150", "+150"));
            burden.Sum = true;
            burden.Single = true;
            // Add set Leveled to true because values were given. Clearing it makes StartLevel,
            // TopLevel and LevelFor use FixedLevel (2), and Val(2) still reads 150.
            burden.Leveled = false;
            // These aliases must exist before the Removed591 loop runs, because that table maps
            // EihwazSpell onto EihwazClimb and reads this entry.
            s_byId[EihwazClimb] = s_byId[EihwazBurden];
            s_byId[EihwazSaveOld] = s_byId[EihwazBurden];
            // Raidho: Zawieszenie, Przeskok, Miękkie lądowanie.
            Old(Raidho, ScopeWeapon, "zawieszenie", "Zawieszenie", "Koło drogi unosi wroga nad ziemię.");
            Old(Raidho, ScopeJewel, "przeskok", "Przeskok", "Jeden krok przez całą drogę – do Twojej kotwicy.");
            // No Txt is given and Leveled is cleared next, so Describe shows only the fixed-value
            // line, and Val returns 0.5 at any level.
            Def fall = Add(Raidho, ScopeArmour, RaidhoFall, "Miękkie lądowanie", "Koło drogi łapie spadającego.", "Obrażenia od upadku o połowę mniejsze (dawniej zbroja Eihwaz).", true, F(0.5f, 0.5f, 0.5f), null);
            fall.Leveled = false;
            fall.Single = true;
            // Uruz: jeden efekt na każdą pozycję.
            Add(Uruz, ScopeWeapon, UruzBull, "Byczy cios", "Uderzenie jak szarża tura.", "Każdy cios w ten sam cel +2% szansy na wytrącenie z równowagi (przerywa atak), najwyżej 20%; po wytrąceniu od zera; boss 1/3.", false, F(0.20f, 0.20f, 0.20f), T("do 20%", "do 20%", "do 20%"));
            // Per-part health at P1, P2 and P3. The entry stays Leveled, so LevelFor computes at
            // P3 and Val gives 25.
            Add(Uruz, ScopeArmour, UruzMight, "Siła tura", "Krew tura w żyłach.", "Maksymalne zdrowie +25 i +100 udźwigu za każdą część zbroi (4 części = +100 zdrowia, +400 udźwigu).", true, F(9.375f, 15.625f, 25f), T("+9,4", "+15,6", "+25"));
            Add(Uruz, ScopeJewel, UruzHide, "Skóra tura", "Gruba skóra przyjmie cios.", "Wszystkie obrażenia mniejsze (z Othalą razem najwyżej −30%).", true, F(0.10f, 0.15f, 0.20f), T("−10%", "−15%", "−20%"));
            // The plain numbers are rune indices matching the named constants (0 is Sowilo, 1 is
            // Wunjo and so on). Each call registers a Legacy entry whose id is built by Old.
            Old(0, ScopeWeapon, "oslepienie", "Oślepiający błysk", "Słońce w oczy wroga.");
            Old(0, ScopeArmour, "nocne_oko", "Nocne oko", "Sowilo świeci tylko dla Ciebie.");
            Old(0, ScopeJewel, "swiatlo", "Światło Sowilo", "Słońce na szyi.");
            Old(1, ScopeWeapon, "zew_dziczy", "Zew dziczy", "Dzika zwierzyna staje po Twojej stronie.");
            Old(1, ScopeArmour, "dlugi_odpoczynek", "Długi odpoczynek", "Dobry sen trwa dłużej.");
            Old(1, ScopeJewel, "spokoj_dziczy", "Spokój dziczy", "Radość łagodzi dzikie serca i oswaja szybciej.");
            Old(2, ScopeWeapon, "blyskawica", "Pogromca umarłych", "Grad kruszy kości umarłych.");
            Old(2, ScopeArmour, "grad", "Chłód grobu", "Umarli brną przez lodowy wiatr.");
            Old(2, ScopeJewel, "dlugie_wezwanie", "Długie wezwanie", "Umarli dłużej słuchają wezwania.");
            Old(3, ScopeWeapon, "obrona_domu", "Obrona domu", "Przy ognisku walczy się mocniej.");
            Old(3, ScopeArmour, "bezpieczny_dom", "Bezpieczny dom", "Własny dach chroni.");
            Old(3, ScopeJewel, "oslona_pociski", "Osłona przed pociskami", "Dom osłania przed strzałą.");
            Old(4, ScopeWeapon, "odnowa", "Odnowa", "Brzoza leczy po walce.");
            Old(4, ScopeArmour, "regeneracja", "Regeneracja", "Sok brzozy w ranach.");
            Old(4, ScopeJewel, "zywotnosc", "Żywotność", "Każde leczenie mocniejsze.");
            Old(5, ScopeWeapon, "szron", "Szron", "Lód skuwa nogi wroga.");
            Old(5, ScopeArmour, "lodowa_skora", "Lodowa skóra", "Mróz nie ima się skóry.");
            Old(5, ScopeJewel, "lodowe_okowy", "Lodowe okowy", "Woda zamarza wokół nóg wroga, a zimno gryzie tych, co go nie znają.");
            // Kilof Isaz = narzędzie; broń zostaje przy Szronie.
            Add(Isaz, ScopeTool, IsazPick, "Lodowy kilof", "Skała pęka pod kilofem jak lód.", "Kilofem z tą runą machasz o 20% szybciej, kilof zadaje skałom i rudom o 30% więcej, a na złożach sąsiednie bryły w 1,5 m dostają połowę ciosu (najwyżej 4). Broń Isaz zostaje przy Szronie.", false, null, null).Single = true;
            Add(Jeran, ScopeTool, JeraPlon, "Plon", "Ziemia oddaje więcej.", "Zbiór roślin, gdy trzymasz narzędzie Jera (kosa albo motyka; kosą albo ręką): 25% szansy na +1 sztukę. Broń Jera zostaje przy Łowach.", false, null, null).Single = true;
            Old(6, ScopeArmour, "zapasy", "Zapasy", "Miody działają dłużej.");
            Old(6, ScopeJewel, "spizarnia", "Spiżarnia", "Jedzenie syci dłużej.");
            Old(8, ScopeWeapon, "podpalenie", "Podpalenie", "Ostrze z pochodni.");
            Old(8, ScopeArmour, "zar", "Żar", "Ogień nie parzy.");
            Old(8, ScopeJewel, "ognisty_krag", "Ognisty krąg", "Płomień wokół noszącego.");
            Old(Fehu, ScopeArmour, "kowal", "Kowal", "Sprzęt zużywa się wolniej.");
            Old(Tiwaz, ScopeWeapon, "zemsta", "Pośpiech Tyra", "Cios wroga przyspiesza Twoją rękę.");
            Old(Tiwaz, ScopeArmour, "odpornosc", "Niezłomność", "Smoła nie spowalnia, ciosy nie wytrącają z równowagi.");
            Old(Tiwaz, ScopeJewel, "odwaga", "Przygięty lot", "Skrzydła ciążą ku ziemi.");
            Old(12, ScopeWeapon, "naznaczenie", "Naznaczenie", "Kruk wskazuje cel.");
            Old(12, ScopeArmour, "ciche_kroki", "Ciche kroki", "Kroki jak szept.");
            Old(12, ScopeJewel, "niewidoczny", "Niewidoczny", "Potwory widzą Cię z bliska, a w bezruchu wcale.");
            Old(Algiz, ScopeWeapon, "ostroznosc", "Ostrożność", "Kto poczuł ostrze, waha się przed ciosem.");
            Old(Algiz, ScopeArmour, "sila_chowancow", "Siła chowańców", "Łoś chroni stado – stado bije mocniej.");
            Old(Algiz, ScopeJewel, "nietoperze", "Nietoperze", "Skrzydła nocy odciągają wroga.");
            Old(Mannaz, ScopeWeapon, "pomoc_druzynie", "Piętno", "Cios oznacza cel dla drużyny.");
            Old(Mannaz, ScopeArmour, "przeciw_ludziom", "Przeciw ludziom", "Ludzie i humanoidy biją słabiej.");
            Old(Mannaz, ScopeJewel, "zwiad", "Zwiad", "Potwory na mapie.");
            Old(Thurisaz, ScopeWeapon, "rozprysk", "Rozprysk", "Kolec pęka i rani stojących obok.");
            Old(Thurisaz, ScopeArmour, "ciernie", "Ciernie", "Kto bije, ten krwawi.");
            Old(Thurisaz, ScopeJewel, "odbicie", "Odbicie", "Cios wraca do napastnika.");
            Old(Naudiz, ScopeWeapon, "kradziez_zycia", "Kradzież życia", "Potrzeba żywi się wrogiem.");
            Old(Naudiz, ScopeArmour, "w_potrzebie", "W potrzebie", "Na krawędzi skóra twardnieje.");
            Old(Naudiz, ScopeJewel, "ostatni_wysilek", "Ostatni wysiłek", "W biedzie oddech wraca szybciej.");
            Old(Laguz, ScopeWeapon, "fala", "Fala", "Woda otwiera rany.");
            Old(Laguz, ScopeJewel, "zeglarz", "Żeglarz", "Wiatr w żagiel.");
            Old(Laguz, ScopeArmour, "suchy", "Nieprzemakalność", "Deszcz spływa obok.");
            Old(Ingwaz, ScopeWeapon, "wysyp", "Wysyp", "Z rozbitego wroga sypie się materiał.");
            // The third registered tool entry. SelfTest591 accepts tool entries only on Isaz, Jera
            // and Ingwaz.
            Add(Ingwaz, ScopeTool, IngwazVein, "Żyła surowca", "Ziemia pokazuje, gdzie jest więcej.", "Cios siekierą albo kilofem z tą runą w drzewo, kłodę, skałę albo złoże: taki sam surowiec w 20 m od trafionego świeci przez 1 s (najwyżej raz na sekundę); zapas ubywa 0,02 Y/s, gdy machasz. Inne bronie Ingwaz mają Wysyp.", false, null, null).Single = true;
            Old(Ingwaz, ScopeArmour, "budowniczy", "Budowniczy", "Dom nie spada na budowniczego.");
            Old(Ingwaz, ScopeJewel, "ochrona_budowli", "Domostwo", "Dom sam się łata.");
            Old(Dagaz, ScopeWeapon, "brzask", "Brzask", "Pierwsze światło odsłania słabe miejsca.");
            Old(Dagaz, ScopeArmour, "przez_mgle", "Przez mgłę", "Wzrok przebija mgłę.");
            Old(Dagaz, ScopeJewel, "przelom", "Oczyszczenie", "Świt zmywa smołę, mróz, truciznę i dym.");
            Old(Gebo, ScopeWeapon, "dar", "Dar z broni", "Cios ładuje amulet.");
            Old(Gebo, ScopeArmour, "dzielenie", "Dzielenie", "Leczenie dla towarzysza.");
            Old(Gebo, ScopeJewel, "przekaz", "Przekaz do kręgów", "Przepływ płynie do kręgów.");
            Old(Ehwaz, ScopeWeapon, "zamet", "Zamęt", "Koń zrzuca jeźdźca na swoich.");
            Old(Ehwaz, ScopeArmour, "dominacja", "Dominacja", "Spojrzenie jeźdźca płoszy stado.");
            Old(Ehwaz, ScopeJewel, "odebrane_zycie", "Odebrane życie", "Jeździec bierze siłę konia, którego dosiada.");
            Old(Pertho, ScopeWeapon, "surowiec", "Surowiec", "Los dorzuca łupu.");
            Old(Pertho, ScopeArmour, "unik", "Unik", "Cios chybia.");
            Old(Pertho, ScopeJewel, "jakosc", "Lepsza jakość", "Los przy kowadle.");
            // These four are non-legacy Single entries in slots that NoLegacy says have no legacy
            // entry, so Default returns them through the Single rule.
            Add(Fehu, ScopeWeapon, FehuCoins, "Bogactwo", "Bogactwo płynie do zwycięzcy.", "Zabity wróg: 25% szansy na 5–15 monet, boss zawsze 50.", false, null, null).Single = true;
            Add(Jeran, ScopeWeapon, JeraHunt, "Łowy", "Myśliwy wraca z pełną torbą.", "Zwierzę zabite tą bronią: 35% szansy na +1 łup (mięso albo skóra); nie dotyczy bossów. Zbiór roślin – narzędzie Jera (Plon).", false, null, null).Single = true;
            Add(Fehu, ScopeJewel, FehuTrade, "Handel", "Bogactwo przy targu.", "Kupcy sprzedają o 25% taniej.", false, null, null).Single = true;
            Add(Eihwaz, ScopeArmour, EihwazSwim, "Pływak", "Cis unosi się na wodzie.", "Sprint i pływanie o 15% szybsze (sprint z innymi dodatkami najwyżej +20%); kondycja bez zmian.", false, null, null).Single = true;
            // Stare id przeniesionych efektów wskazują na nowe.
            s_byId[PerthoCoins] = s_byId[FehuCoins];
            s_byId[PerthoHarvest] = s_byId[JeraHunt];
            s_byId[PerthoTrade] = s_byId[FehuTrade];
            s_byId[LaguzSwimOld] = s_byId[EihwazSwim];
            s_byId[UruzWound] = s_byId[NaudizLeech];
            // Runs after every Add, so each replacement id is already a key; the pair tables are
            // applied one after another.
            foreach (string[] a in Removed591) { s_byId[a[0]] = s_byId[a[1]]; }
            foreach (string[] a in Removed592) { s_byId[a[0]] = s_byId[a[1]]; }
            foreach (string[] a in Removed595) { s_byId[a[0]] = s_byId[a[1]]; }
            foreach (string[] a in Removed596) { s_byId[a[0]] = s_byId[a[1]]; }
            foreach (string[] a in Removed597) { s_byId[a[0]] = s_byId[a[1]]; }
            foreach (string[] a in Removed598) { s_byId[a[0]] = s_byId[a[1]]; }
        }

        /// <summary>
        /// Maps a rune index to the text used as the first part of an effect id. Any value outside
        /// 0 to 23 gives "runa".
        /// </summary>
        internal static string Slug(int rune)
        {
            switch (rune)
            {
                case 0: return "sowilo"; case 1: return "wunjo"; case 2: return "hagalaz";
                case 3: return "othala"; case 4: return "berkano"; case 5: return "isaz";
                case 6: return "jeran"; case 7: return "eihwaz"; case 8: return "kenaz";
                case 9: return "raidho"; case 10: return "fehu"; case 11: return "tiwaz";
                case 12: return "ansuz"; case 13: return "algiz"; case 14: return "mannaz";
                case 15: return "uruz"; case 16: return "thurisaz"; case 17: return "naudiz";
                case 18: return "laguz"; case 19: return "ingwaz"; case 20: return "dagaz";
                case 21: return "gebo"; case 22: return "ehwaz"; case 23: return "pertho";
                default: return "runa";
            }
        }

        /// <summary>
        /// Jewellery and every unknown scope share the last branch, so Old with ScopeJewel builds
        /// ids containing "bizuteria".
        /// </summary>
        internal static string ScopeSlug(int scope)
        {
            switch (scope)
            {
                case ScopeTool:  return "narzedzie";
                case ScopeArmour: return "zbroja";
                case ScopeWeapon: return "bron";
                default: return "bizuteria";
            }
        }

        /// <summary>
        /// Display name of a scope. Values outside 1 to 4 show a dash.
        /// </summary>
        internal static string ScopeName(int scope)
        {
            switch (scope)
            {
                case ScopeWeapon: return "Broń";
                case ScopeArmour: return "Zbroja";
                case ScopeJewel: return "Biżuteria";
                case ScopeTool: return "Narzędzie (kilof)";
                default: return "—";
            }
        }

        /// <summary>0.40.597: Jera uprawia plon kosą/motyką; Ingwaz ma narzędzie z Żyłą surowca.</summary>
        internal static string ScopeName(int scope, int rune)
        {
            // Only the Jera and Ingwaz tool slots get their own names; the Isaz tool slot falls
            // through to the generic pickaxe name.
            if (scope == ScopeTool && rune == Jeran) { return "Narzędzie (kosa, motyka)"; }
            if (scope == ScopeTool && rune == Ingwaz) { return "Narzędzie (siekiera, kilof)"; }
            return ScopeName(scope);
        }

        /// <summary>0.40.597: kilof Isaz i zbiór Jera mają własne efekty narzędzia.</summary>
        internal static bool ToolFor(int rune, bool pickaxe, bool harvest)
        {
            // Jera's tool effect needs a harvesting tool and Isaz's a pickaxe. Every other rune,
            // Ingwaz included, gives false here; Ingwaz is tested by ToolFor597.
            switch (rune)
            {
                case Jeran: return harvest;
                case Isaz: return pickaxe;
                default: return false;
            }
        }

        /// <summary>0.40.597: czy to runa Ingwaz na siekierze albo kilofie.</summary>
        internal static bool ToolFor597(int rune, bool pickaxe, bool axe)
        {
            // True only for Ingwaz held on an axe or a pickaxe; for example, (Ingwaz, false, true)
            // gives true, and (Isaz, true, true) gives false.
            return rune == Ingwaz && (pickaxe | axe);
        }

        /// <summary>0.40.585: czy runa ma efekt narzędzia.</summary>
        internal static bool HasTool(int rune)
        {
            // A linear scan of registered entries. Aliases are not in s_all, so only real tool
            // entries count.
            foreach (Def d in s_all)
            {
                if (d.Rune == rune && d.Scope == ScopeTool) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Checks the Removed592 aliases and the slots and values that those merges left behind.
        /// Each failure adds a message, and detail joins them with "; ".
        /// </summary>
        internal static bool SelfTest592(out string detail)
        {
            List<string> fail = new List<string>();
            foreach (string[] pair in Removed592)
            {
                Def old = Find(pair[0]);
                // The retired id must resolve to a Def whose own Id is the replacement, which
                // proves the alias and not a leftover entry.
                if (old == null || old.Id != pair[1]) { fail.Add("alias " + pair[0]); }
                foreach (Def d in s_all) { if (d.Id == pair[0]) { fail.Add("usunięta opcja w katalogu: " + pair[0]); } }
            }
            // Brzemię cisu is the only entry allowed to set Sum, the flag for carry that adds up
            // with other carry on the same character.
            foreach (Def d in s_all) { if (d.Sum && d.Id != EihwazBurden) { fail.Add("udźwig poza zbroją Uruz/Eihwaz biż.: " + d.Id); } }
            if (Options(Raidho, ScopeArmour).Count != 1 || Default(Raidho, ScopeArmour).Id != RaidhoFall) { fail.Add("zbroja Raidho = Miękkie lądowanie"); }
            if (Options(Eihwaz, ScopeArmour).Count != 1 || Default(Eihwaz, ScopeArmour).Id != EihwazSwim) { fail.Add("zbroja Eihwaz = sprint i pływanie"); }
            if (Options(Eihwaz, ScopeJewel).Count != 1 || Default(Eihwaz, ScopeJewel).Id != EihwazBurden || Options(Uruz, ScopeJewel).Count != 1 || Default(Uruz, ScopeJewel).Id != UruzHide)
                { fail.Add("amulet Eihwaz/Uruz – jeden efekt"); }
            // Val(2) reads index 1 of the value array, which must be 150; the tolerance absorbs
            // float rounding.
            if (Find(EihwazBurden) == null || !Find(EihwazBurden).Sum || !Find(EihwazBurden).Single || Math.Abs(Find(EihwazBurden).Val(2) - 150f) > 0.00001f) { fail.Add("Brzemię cisu +150 stałe"); }
            // Exact float comparison is reliable here because 9.375, 15.625 and 25 are exactly
            // representable as binary floats.
            if (Find(UruzMight) == null || Find(UruzMight).Val(3) != 25f || Find(UruzMight).Val(1) != 9.375f || Find(UruzMight).Val(2) != 15.625f) { fail.Add("Siła tura +25 HP (P1/P2/P3)"); }
            detail = fail.Count == 0 ? "592 OK" : "592: " + string.Join("; ", fail);
            return fail.Count == 0;
        }

        /// <summary>
        /// Checks the Removed591 aliases, the Pertho, Fehu and Jera moves, the single-option slots,
        /// and the rule that tool entries exist only on Isaz, Jera and Ingwaz.
        /// </summary>
        internal static bool SelfTest591(out string detail)
        {
            var fail = new List<string>();
            foreach (string[] pair in Removed591)
            {
                // The replacement must also resolve, and both lookups must yield the same Id.
                Def old = Find(pair[0]), target = Find(pair[1]);
                if (old == null || target == null || old.Id != target.Id) { fail.Add("alias " + pair[0]); }
                foreach (Def d in s_all) { if (d.Id == pair[0]) { fail.Add("usunięta opcja w katalogu: " + pair[0]); } }
            }
            int newRune; string newFx;
            if (!Moved(Pertho, ScopeWeapon, PerthoCoins, out newRune, out newFx) || newRune != Fehu || newFx != FehuCoins)
                { fail.Add("Bogactwo → Fehu"); }
            if (!Moved(Pertho, ScopeWeapon, PerthoHarvest, out newRune, out newFx) || newRune != Jeran || newFx != JeraHunt)
                { fail.Add("Żniwa → Jera (0.40.595: Łowy)"); }
            // The Pertho moves are Exact, so an empty slot (null) and an unrelated id such as
            // Surowiec must not move.
            if (Moved(Pertho, ScopeWeapon, null, out newRune, out newFx) || Moved(Pertho, ScopeWeapon, "pertho.bron.surowiec", out newRune, out newFx))
                { fail.Add("Surowiec zostaje na Pertho"); }
            if (!Moved(Pertho, ScopeJewel, PerthoTrade, out newRune, out newFx) || newRune != Fehu || newFx != FehuTrade)
                { fail.Add("Handel → Fehu"); }
            if (Moved(Pertho, ScopeJewel, PerthoCraft, out newRune, out newFx) || Moved(Pertho, ScopeJewel, null, out newRune, out newFx))
                { fail.Add("Lepsza jakość zostaje na Pertho"); }
            // No Move starts at Fehu or Jera, so these calls must all report no move.
            if (Moved(Fehu, ScopeWeapon, FehuCoins, out newRune, out newFx) || Moved(Fehu, ScopeWeapon, null, out newRune, out newFx) || Moved(Jeran, ScopeWeapon, null, out newRune, out newFx))
                { fail.Add("broń Fehu/Jera zostaje"); }
            if (Moved(Fehu, ScopeJewel, FehuTrade, out newRune, out newFx) || Moved(Fehu, ScopeJewel, null, out newRune, out newFx))
                { fail.Add("amulet Fehu (Handel) zostaje"); }
            if (Empty(Fehu, ScopeWeapon) || Empty(Fehu, ScopeJewel) || Empty(Jeran, ScopeWeapon) || Empty(Laguz, ScopeArmour))
                { fail.Add("puste sloty"); }
            // The three probe arrays are index-aligned: the effect id, its rune and its scope.
            var singleProbe = new[] { FehuCoins, JeraHunt, FehuTrade, NaudizLeech, WunjoCalm, OthalaArrows, PerthoCraft, RaidhoFall };
            var singleProbeRunes = new[] { Fehu, Jeran, Fehu, Naudiz, Wunjo, Othala, Pertho, Raidho };
            var singleProbeScopes = new[] { ScopeWeapon, ScopeWeapon, ScopeJewel, ScopeWeapon, ScopeJewel, ScopeJewel, ScopeJewel, ScopeArmour };
            for (int i = 0; i < singleProbe.Length; i++)
            {
                var opts = Options(singleProbeRunes[i], singleProbeScopes[i]);
                var def = Default(singleProbeRunes[i], singleProbeScopes[i]);
                if (def == null || def.Id != singleProbe[i]) { fail.Add("domyślny " + singleProbe[i]); }
                // Miękkie lądowanie is exempt from the single-option count; every other probed
                // slot must hold exactly one option.
                if (opts.Count != 1 && singleProbe[i] != RaidhoFall)
                { fail.Add("jedyny efekt " + singleProbe[i] + " (" + opts.Count + ")"); }
            }
            if (Options(Pertho, ScopeWeapon).Count != 1 || Default(Pertho, ScopeWeapon).Id != "pertho.bron.surowiec")
            { fail.Add("broń Pertho = Surowiec"); }
            if (Options(Pertho, ScopeArmour).Count != 1 || Default(Pertho, ScopeArmour).Id != "pertho.zbroja.unik")
            { fail.Add("zbroja Pertho = Unik"); }
            if (Default(Eihwaz, ScopeArmour) == null || Default(Eihwaz, ScopeArmour).Id != EihwazSwim)
            { fail.Add("zbroja Eihwaz domyślnie Pływak"); }
            if (Options(Uruz, ScopeWeapon).Count != 1 || Options(Uruz, ScopeArmour).Count != 1
                || Options(Eihwaz, ScopeWeapon).Count != 1 || Options(Eihwaz, ScopeJewel).Count != 1)
            { fail.Add("liczba opcji Uruz/Eihwaz"); }
            Def fall = Find(RaidhoFall);
            // Because Miękkie lądowanie is not Leveled, LevelFor returns 2 whatever the stored 3,
            // and Val(2) must be 0.5.
            if (fall == null || !fall.Legacy || fall.Leveled || Math.Abs(fall.Val(LevelFor(fall, 3)) - 0.5f) > 0.00001f)
            { fail.Add("Miękkie lądowanie Raidho −50%"); }
            // The retired Algiz armour id must resolve to Siła chowańców, a Def registered on
            // Algiz.
            if (Find(AlgizArrowsOld) == null || Find(AlgizArrowsOld).Rune != Algiz || Find(AlgizArrowsOld).Id != AlgizPets)
            { fail.Add("Algiz zbroja → Siła chowańców (0.40.596)"); }
            if (Find(IsazAuraOld) == null) { fail.Add("Isaz: aura lodu z kilofem zostaje"); }
            // The Isaz tool and weapon slots must stay separate. Allowed fails on scope when the
            // Isaz pick is tested as a weapon or Szron as a tool.
            if (!HasTool(Isaz) || Default(Isaz, ScopeTool) == null || Default(Isaz, ScopeTool).Id != IsazPick
                || Default(Isaz, ScopeWeapon).Id != "isaz.bron.szron"
                || Allowed(Find(IsazPick), Isaz, ScopeWeapon) || Allowed(Find("isaz.bron.szron"), Isaz, ScopeTool))
            { fail.Add("Isaz: kilof (narzędzie) i Szron (broń) osobno"); }
            // Every rune except the three with tool effects must report no tool entry.
            for (int ru = 0; ru < RuneCount; ru++)
            {
                if (ru != Isaz && ru != Jeran && ru != Ingwaz && HasTool(ru)) { fail.Add("narzędzie poza Isaz, Jera i Ingwaz: " + ru); }
            }
            detail = fail.Count == 0 ? "591 OK" : "591: " + string.Join("; ", fail);
            return fail.Count == 0;
        }

        /// <summary>
        /// Checks the Removed596 aliases, the slots that now hold one legacy option each, and the
        /// Algiz armour and Ehwaz jewel defaults.
        /// </summary>
        internal static bool SelfTest596(out string detail)
        {
            var fail = new List<string>();
            foreach (string[] pair in Removed596)
            {
                Def old = Find(pair[0]);
                if (old == null || old.Id != pair[1] || Find(pair[1]) == null) { fail.Add("alias " + pair[0]); }
                foreach (Def d in s_all) { if (d.Id == pair[0]) { fail.Add("usunięta opcja w katalogu: " + pair[0]); } }
            }
            // Index-aligned arrays giving each slot's rune, its scope and the id that must remain
            // its only option.
            int[] runes = { Ehwaz, Ehwaz, Wunjo, Algiz, Algiz, Algiz, Hagalaz };
            int[] scopes = { ScopeWeapon, ScopeArmour, ScopeWeapon, ScopeWeapon, ScopeArmour, ScopeJewel, ScopeJewel };
            string[] keep = { EhwazConfuse, EhwazDominate, WunjoWild, AlgizWary, AlgizPets, AlgizBats, HagalazSummon };
            for (int i = 0; i < keep.Length; i++)
            {
                var opts = Options(runes[i], scopes[i]);
                var def = Default(runes[i], scopes[i]);
                if (opts.Count != 1 || def == null || def.Id != keep[i] || !def.Legacy)
                { fail.Add("slot " + keep[i]); }
                if (Find(keep[i]) == null || Find(keep[i]).Rune != runes[i] || Find(keep[i]).Scope != scopes[i])
                { fail.Add("runa/zakres " + keep[i]); }
            }
            int newRune; string newFx; int newLevel;
            // Algiz has no Move, so Migrate falls back to Default, which returns the legacy entry
            // Siła chowańców.
            if (!Migrate(Algiz, ScopeArmour, out newRune, out newFx, out newLevel) || newRune != Algiz || newFx != AlgizPets)
            { fail.Add("migracja zbroi Algiz"); }
            // Comparing the Find results by reference works because an alias key holds the same
            // Def object as the replacement key.
            if (Default(Ehwaz, ScopeJewel) == null || Default(Ehwaz, ScopeJewel).Id != EhwazSteal || Find(EhwazRideOld) != Find(EhwazSteal))
            { fail.Add("amulet Ehwaz: Jeździec → Odebrane życie (0.40.597)"); }
            detail = fail.Count == 0 ? "596 OK" : "596: " + string.Join("; ", fail);
            return fail.Count == 0;
        }

        /// <summary>
        /// Checks the Removed598 aliases and that Zawieszenie, Przeskok and Miękkie lądowanie are
        /// each the only, legacy option of their Raidho slot.
        /// </summary>
        internal static bool SelfTest598(out string detail)
        {
            var fail = new List<string>();
            foreach (string[] pair in Removed598)
            {
                Def old = Find(pair[0]);
                if (old == null || old.Id != pair[1] || Find(pair[1]) == null) { fail.Add("alias " + pair[0]); }
                foreach (Def d in s_all) { if (d.Id == pair[0]) { fail.Add("usunięta opcja w katalogu: " + pair[0]); } }
            }
            int[] scopes = { ScopeWeapon, ScopeJewel, ScopeArmour };
            string[] keep = { RaidhoHang, RaidhoJump, RaidhoFall };
            for (int i = 0; i < keep.Length; i++)
            {
                var opts = Options(Raidho, scopes[i]);
                var def = Default(Raidho, scopes[i]);
                if (opts.Count != 1 || def == null || def.Id != keep[i] || !def.Legacy)
                { fail.Add("slot " + keep[i]); }
                if (Find(keep[i]) == null || Find(keep[i]).Rune != Raidho || Find(keep[i]).Scope != scopes[i])
                { fail.Add("runa/zakres " + keep[i]); }
            }
            if (Find(RaidhoHang).Name != "Zawieszenie" || Find(RaidhoJump).Name != "Przeskok")
            { fail.Add("nazwy Zawieszenie / Przeskok"); }
            int newRune; string fx; int level;
            // Raidho has no Move, so migrating an empty slot takes the legacy entry: Zawieszenie
            // for weapons and Przeskok for jewellery.
            if (!Migrate(Raidho, ScopeWeapon, out newRune, out fx, out level) || newRune != Raidho || fx != RaidhoHang)
            { fail.Add("migracja broni Raidho"); }
            if (!Migrate(Raidho, ScopeJewel, out newRune, out fx, out level) || newRune != Raidho || fx != RaidhoJump)
            { fail.Add("migracja amuletu Raidho"); }
            detail = fail.Count == 0 ? "598 OK" : "598: " + string.Join("; ", fail);
            return fail.Count == 0;
        }

        /// <summary>
        /// Checks the Removed597 aliases, the Ingwaz tool and weapon split, the tool names and the
        /// migrations for Ehwaz and Thurisaz.
        /// </summary>
        internal static bool SelfTest597(out string detail)
        {
            List<string> fail = new List<string>();
            foreach (string[] pair in Removed597)
            {
                Def old = Find(pair[0]);
                if (old == null || old.Id != pair[1] || Find(pair[1]) == null) { fail.Add("alias " + pair[0]); }
                foreach (Def d in s_all) { if (d.Id == pair[0]) { fail.Add("usunięta opcja w katalogu: " + pair[0]); } }
            }
            int[] runes = { Ehwaz, Thurisaz, Ingwaz, Isaz, Ingwaz };
            int[] scopes = { ScopeJewel, ScopeWeapon, ScopeWeapon, ScopeJewel, ScopeTool };
            string[] expect = { EhwazSteal, ThurisazSplash, IngwazDrop, IsazShackles, IngwazVein };
            for (int i = 0; i < expect.Length; i++)
            {
                var opts = Options(runes[i], scopes[i]);
                var def = Default(runes[i], scopes[i]);
                // Tool entries must be non-legacy and every other expected entry legacy; for
                // example, Żyła surowca (tool) has Legacy false and Wysyp (weapon) has Legacy
                // true.
                if (opts.Count != 1 || def == null || def.Id != expect[i] || def.Legacy != (scopes[i] != ScopeTool))
                { fail.Add("slot " + expect[i]); }
                if (Find(expect[i]) == null || Find(expect[i]).Rune != runes[i] || Find(expect[i]).Scope != scopes[i])
                { fail.Add("runa/zakres " + expect[i]); }
            }
            if (Find("ansuz.bizuteria.niewidoczny") == null || Default(Ansuz, ScopeJewel).Id != "ansuz.bizuteria.niewidoczny")
            { fail.Add("amulet Ansuz – ten sam zapis (Niewidoczny)"); }
            // ToolFor597 must be true for Ingwaz on an axe alone or a pickaxe alone, false with
            // neither tool, and false for another rune.
            if (!HasTool(Ingwaz) || !ToolFor597(Ingwaz, false, true) || !ToolFor597(Ingwaz, true, false) || ToolFor597(Ingwaz, false, false) || ToolFor597(Isaz, true, true))
            { fail.Add("narzędzie Ingwaz = siekiera albo kilof"); }
            if (Allowed(Find(IngwazVein), Ingwaz, ScopeWeapon) || Allowed(Find(IngwazDrop), Ingwaz, ScopeTool))
            { fail.Add("Żyła (narzędzie) i Wysyp (broń) osobno"); }
            if (ScopeName(ScopeTool, Ingwaz) != "Narzędzie (siekiera, kilof)") { fail.Add("nazwa narzędzia Ingwaz"); }
            int newRune; string fx; int level;
            if (!Migrate(Ehwaz, ScopeJewel, out newRune, out fx, out level) || newRune != Ehwaz || fx != EhwazSteal)
            { fail.Add("migracja amuletu Ehwaz"); }
            if (!Migrate(Thurisaz, ScopeWeapon, out newRune, out fx, out level) || fx != ThurisazSplash)
            { fail.Add("migracja broni Thurisaz"); }
            detail = fail.Count == 0 ? "597 OK" : "597: " + string.Join("; ", fail);
            return fail.Count == 0;
        }

        /// <summary>Opcje slotu: najpierw efekty legacy, potem pozostałe.</summary>
        internal static List<Def> Options(int rune, int scope)
        {
            // Two passes over s_all put legacy entries first and then the rest, each in
            // registration order; a slot with no entries gives an empty list, never null.
            List<Def> r = new List<Def>(5);
            foreach (Def d in s_all) { if (d.Rune == rune && d.Scope == scope && d.Legacy) r.Add(d); }
            foreach (Def d in s_all) { if (d.Rune == rune && d.Scope == scope && !d.Legacy) r.Add(d); }
            return r;
        }

        internal static Def Legacy(int rune, int scope)
        {
            // Returns the first legacy entry registered for the slot, or null.
            foreach (Def d in s_all) { if (d.Rune == rune && d.Scope == scope && d.Legacy) return d; }
            return null;
        }

        /// <summary>Domyślny efekt slotu: legacy, potem jedyny efekt, potem pierwsza opcja.</summary>
        internal static Def Default(int rune, int scope)
        {
            // The legacy entry wins. Without one, the first Single option is chosen, then the
            // first option of any kind, and an empty slot gives null.
            Def d = Legacy(rune, scope);
            if (d != null) return d;
            List<Def> lo = Options(rune, scope);
            foreach (Def o in lo) { if (o.Single) return o; }
            return lo.Count > 0 ? lo[0] : null;
        }

        /// <summary>Czy efekt nadaje się do danej runy i zakresu.</summary>
        internal static bool Allowed(Def d, int rune, int scope)
        {
            // A Def from another rune or scope is refused, and so is a null Def; a Spell entry
            // passes only in the jewellery scope.
            return d != null && d.Rune == rune && d.Scope == scope && (!d.Spell || scope == MagiaEnchantFxRules.ScopeJewel);
        }

        /// <summary>Startowy poziom efektu.</summary>
        internal static int StartLevel(Def d)
        {
            // Leveled entries start at P3 and all others, a null Def included, at FixedLevel (2).
            return d == null || !d.Leveled ? FixedLevel : 3;
        }

        /// <summary>Najwyższy obsługiwany poziom.</summary>
        internal static int TopLevel(Def d)
        {
            return d == null || !d.Leveled ? FixedLevel : 3;
        }

        /// <summary>Poziom używany w obliczeniach.</summary>
        internal static int LevelFor(Def d, int stored)
        {
            // The result comes from d alone: a leveled entry is always computed at 3 and any other
            // at FixedLevel, while a null Def gives 0, which Val would clamp to P1.
            return d != null ? (d.Leveled ? 3 : FixedLevel) : 0;
        }

        internal static int Clamp(int level)
        {
            // Forces a level into 1 to 3; for example, 0 becomes 1 and 7 becomes 3.
            return level < 1 ? 1 : (level > 3 ? 3 : level);
        }

        internal static int CostTo(int level, int p2, int p3)
        {
            // The price of reaching one level from the one below. Level 1 and lower is free, 2
            // costs p2, and 3 or higher costs p3, with negative prices read as 0.
            if (level <= 1) { return 0; }
            return level == 2 ? Math.Max(0, p2) : Math.Max(0, p3);
        }

        internal static int RetuneLevel(Def target, int level)
        {
            // Like LevelFor, the new level comes from the target alone: 3 when Leveled, FixedLevel
            // otherwise and 0 for null.
            return target != null ? (target.Leveled ? 3 : FixedLevel) : 0;
        }

        internal static int SpentAfterRetune(int spent, int newLevel, int p2, int p3)
        {
            int max = 0;
            // Sums CostTo from FixedLevel up to newLevel, giving 5 for level 2 and 17 for level 3
            // with the defaults. For a newLevel under 2 the loop does not run, so the cap is 0 and
            // nothing counts as spent.
            for (int l = FixedLevel; l <= newLevel; l++) { max += CostTo(l, p2, p3); }
            return Math.Max(0, Math.Min(spent, max));
        }

        internal static int Refund(int spent, float share)
        {
            // A spend of zero or less, or a share that is not above 0 (NaN included), refunds
            // nothing. The share is capped at 1, and the small addition keeps a product landing
            // just under a whole number from flooring one lower; for example, 17 × 0.5 = 8.5 gives
            // 8.
            return spent <= 0 || !(share > 0f) ? 0 : (int)Math.Floor(spent * (Math.Min(1f, share)) + 0.0001);
        }

        /// <summary>Zapis bez efektu dostaje efekt domyślny albo przeniesiony, na stałym poziomie.</summary>
        internal static bool Migrate(int rune, int scope, out int newRune, out string fx, out int level)
        {
            newRune = rune; fx = null; level = 0;
            // Only runes 0 to 23 and scopes 1 to 3 migrate, so tool slots return false with fx
            // still null.
            if (rune < 0 || rune >= RuneCount) { return false; }
            if (scope < ScopeWeapon || scope > ScopeJewel) { return false; }
            int r; string n;
            // Moves apply first. With no saved id, the Laguz armour move (Any) and the Uruz weapon
            // move (neither Any nor Exact) fire, so an empty Uruz weapon slot becomes Naudiz and
            // Kradzież życia at level 2.
            if (Moved(rune, scope, null, out r, out n)) { newRune = r; fx = n; level = FixedLevel; return true; }
            // No move applies, so the slot's Default is used. The level is always FixedLevel,
            // whatever the entry's levels.
            Def d = Default(rune, scope);
            if (d == null) { return false; }
            fx = d.Id; level = FixedLevel; return true;
        }

        /// <summary>Czy zapisany efekt przeniósł się do innej runy.</summary>
        internal static bool Moved(int rune, int scope, string rawFx, out int newRune, out string newFx)
        {
            newRune = rune; newFx = null;
            foreach (Move m in Moves)
            {
                if (m.From != rune || m.Scope != scope) { continue; }
                // True when the saved id is either end of this move, so a save that already holds
                // the new id is still reported as moved.
                bool legacySame = rawFx != null && (rawFx == m.OldId || rawFx == m.NewId);
                // Keep protects one id on the source rune; for example, Laguz armour holding
                // Nieprzemakalność stays, while any other Laguz armour value moves to Eihwaz.
                if (m.Keep != null && rawFx == m.Keep) { continue; }
                // && binds tighter than ||. The test reads as: (not Exact and empty slot) or Any
                // or a matching id; for example, Uruz weapon holding Byczy cios matches none of
                // these and stays on Uruz.
                if (!m.Exact && rawFx == null || m.Any || legacySame)
                {
                    newRune = m.To; newFx = m.NewId; return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports every slot as not empty for any rune and scope.
        /// </summary>
        internal static bool Empty(int rune, int scope)
        {
            return false;
        }

        internal static bool NoLegacy(int rune, int scope)
        {
            // The five slots whose only entries are non-legacy Adds. SelfTest requires these to
            // have no legacy entry and every other slot in scopes 1 to 3 to have one.
            return (rune == Uruz && scope == ScopeWeapon) || (rune == Eihwaz && scope == ScopeArmour)
                || (rune == Fehu && scope == ScopeWeapon) || (rune == Jeran && scope == ScopeWeapon)
                || (rune == Fehu && scope == ScopeJewel);
        }

        internal sealed class Move
        {
            /// <summary>
            /// One rule that moves a saved slot from rune From to rune To within the same Scope;
            /// Moved reads the flags below.
            /// </summary>
            internal int From, Scope, To;
            internal string OldId, NewId, Keep;
            internal bool Any, Exact;
        }

        /// <summary>
        /// Combines three fractional discounts by multiplication after clamping each to 0 to 1; for
        /// example, 0.2, 0.5 and 0 give 0.8 × 0.5 × 1 = 0.4.
        /// </summary>
        internal static float CostMul(float a, float b, float c) { return (1f - Clamp01(a)) * (1f - Clamp01(b)) * (1f - Clamp01(c)); }
        internal static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
        /// <summary>Suma udźwigu z najwyżej czterech najlepszych części.</summary>
        internal static float PartsCarry(List<float> parts)
        {
            // Sorts a copy, leaving the caller's list unchanged, then adds the largest
            // CarryPartsMax values with negatives counted as 0; five parts of 65 give 260.
            if (parts == null || parts.Count == 0) { return 0f; }
            List<float> sorted = new List<float>(parts);
            sorted.Sort();
            sorted.Reverse();
            float u = 0f;
            for (int i = 0; i < sorted.Count && i < CarryPartsMax; i++) { u += Math.Max(0f, sorted[i]); }
            return u;
        }

        internal static float EnchantCarry(float parts, float amulet, float ring, float cap)
        {
            // Negative inputs count as 0, and a cap of 0 or less means no cap; 260 + 150 + 120 =
            // 530 is cut to 500 with the default cap.
            return Math.Max(0f, Math.Min(cap > 0 ? cap : float.MaxValue, Math.Max(0f, parts) + Math.Max(0f, amulet) + Math.Max(0f, ring)));
        }
        /// <summary>
        /// A cap of 0 or less leaves the value unchanged; 1500 with the default cap becomes 1450.
        /// </summary>
        internal static float TotalCarry(float value, float cap) { return cap > 0f && value > cap ? cap : value; }
        /// <summary>
        /// Returns the share of add that still fits under cap, never below 0; with 0.15 already
        /// used, adding 0.10 under a cap of 0.2 gives 0.05.
        /// </summary>
        internal static float CappedAdd(float already, float add, float cap) { return Math.Max(0f, Math.Min(add, cap - already)); }
        /// <summary>
        /// The full check, calling the per-merge self-tests as well. On success detail reports the
        /// number of registered entries, which does not count aliases.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            var fail = new List<string>();
            foreach (Def d in s_all)
            {
                if (d.Spell && d.Scope != ScopeJewel) { fail.Add("czar poza biżuterią: " + d.Id); }
                // A leveled entry needs three values and three texts, because Val and LevelText
                // index them after clamping to 1 to 3.
                if (d.Leveled) { if (d.V == null || d.V.Length != 3 || d.Txt == null || d.Txt.Length != 3) { fail.Add("poziomy: " + d.Id); } }
            }
            for (int ru = 0; ru < RuneCount; ru++)
            {
                // Scopes 1 to 3 only; tool slots are checked in the per-merge tests.
                for (int sc = ScopeWeapon; sc <= ScopeJewel; sc++)
                {
                    var os = Options(ru, sc);
                    if (Empty(ru, sc)) { if (os.Count != 0) { fail.Add("pusty slot ma efekt " + ru + "/" + sc); } }
                    else
                    {
                        // Each slot must offer between one and five options, matching the capacity
                        // that Options reserves.
                        if (os.Count < 1 || os.Count > 5) { fail.Add("liczba opcji " + ru + "/" + sc); }
                        if (NoLegacy(ru, sc)) { if (Legacy(ru, sc) != null) { fail.Add("bez dzisiejszego, a jest " + ru + "/" + sc); } }
                        else if (Legacy(ru, sc) == null) { fail.Add("brak dzisiejszego " + ru + "/" + sc); }
                    }
                }
            }
            // On these three runes, an entry without levels must be Single; Raidho's legacy
            // entries are the only exception.
            foreach (int ru in new[] { Eihwaz, Raidho, Uruz })
            {
                for (int sc = ScopeWeapon; sc <= ScopeJewel; sc++)
                    foreach (Def d in Options(ru, sc))
                    { if (!d.Leveled && !d.Single) { if (ru != Raidho || !d.Legacy) { fail.Add("bez poziomów: " + d.Id); } } }
            }
            int nr; string fx; int lv;
            // Raidho has no Move, so an empty Raidho armour slot takes the legacy Miękkie
            // lądowanie at level 2.
            if (!Migrate(Raidho, ScopeArmour, out nr, out fx, out lv) || nr != Raidho || fx != RaidhoFall || lv != FixedLevel)
            { fail.Add("migracja Raidho → Miękkie lądowanie (0.40.592)"); }
            string subdetail;
            if (!SelfTest592(out subdetail)) { fail.Add(subdetail); }
            if (!SelfTest591(out subdetail)) { fail.Add(subdetail); }
            if (!SelfTest596(out subdetail)) { fail.Add(subdetail); }
            if (!SelfTest597(out subdetail)) { fail.Add(subdetail); }
            if (!SelfTest598(out subdetail)) { fail.Add(subdetail); }
            if (!Migrate(Uruz, ScopeArmour, out nr, out fx, out lv) || fx != UruzMight || lv != FixedLevel || Find(UruzMight).Val(3) != 25f)
            { fail.Add("migracja Uruz"); }
            // Each Move must map its own OldId to its target. Moves that are not Exact must also
            // migrate an empty slot there, and the old id must alias the same Def as the new one.
            foreach (Move m in Moves)
            {
                if (!Moved(m.From, m.Scope, m.OldId, out nr, out fx) || nr != m.To || fx != m.NewId) { fail.Add("przeprowadzka " + m.OldId); }
                if (!m.Exact) { if (!Migrate(m.From, m.Scope, out nr, out fx, out lv) || nr != m.To || fx != m.NewId || lv != FixedLevel) { fail.Add("migracja " + m.OldId); } }
                if (Find(m.OldId) != Find(m.NewId) || Find(m.NewId) == null || Find(m.NewId).Rune != m.To) { fail.Add("alias " + m.OldId); }
            }
            // Uruz: jedyny dodatek broni do Naudiza to Rana tura. Wszystkie pozostałe,
            // w tym nowe efekty, zostają pod Uruzem.
            if (Moved(Uruz, ScopeWeapon, UruzBull, out nr, out fx) || !Moved(Uruz, ScopeWeapon, UruzWound, out nr, out fx) || nr != Naudiz)
            { fail.Add("Uruz: tylko Rana tura idzie do Naudiz"); }
            if (Default(Uruz, ScopeWeapon) == null || Default(Uruz, ScopeWeapon).Id != UruzBull)
            { fail.Add("domyślna broń Uruz"); }
            if (Find(EihwazBurden) != Find(EihwazClimb))
            { fail.Add("Brzemię cisu → Zwinność cisu (0.40.592)"); }
            if (CostTo(1, CostP2Default, CostP3Default) != 0 || CostTo(2, CostP2Default, CostP3Default) != 5
                || CostTo(3, CostP2Default, CostP3Default) != 12) { fail.Add("koszt"); }
            // Naudiz is the integer 17 here, so the checks are floor(8.5001) = 8, floor(2.5001) =
            // 2, and 0 for nothing spent.
            if (Refund(Naudiz, 0.5f) != 8 || Refund(5, 0.5f) != 2 || Refund(0, 0.5f) != 0) { fail.Add("zwrot"); }
            // Długi marsz resolves through its alias to Miękkie lądowanie, which is not Leveled,
            // so every retune level expected below is 2.
            int march = Find(RaidhoMarch) != null && Find(RaidhoMarch).Leveled ? 3 : FixedLevel;
            if (RetuneLevel(Find(RaidhoMarch), 3) != march || RetuneLevel(Find(RaidhoMarch), 1) != march
                || RetuneLevel(Find(Legacy(Kenaz, ScopeWeapon).Id), 1) != FixedLevel || LevelFor(Find(RaidhoMarch), 1) != march)
            { fail.Add("przestrojenie"); }
            // With Naudiz as 17 spent, retuning to level 2 caps the spend at 5; retuning to level
            // 1 caps it at 0.
            if (SpentAfterRetune(Naudiz, 2, CostP2Default, CostP3Default) != 5 || SpentAfterRetune(5, 1, CostP2Default, CostP3Default) != 0)
            { fail.Add("Esencja po przestrojeniu"); }
            // Five parts of 65 count only four (260). Adding 150 and 90 reaches exactly 500, and
            // adding 150 and 120 exceeds it; both must come out at the cap.
            if (PartsCarry(new List<float> { 65f, 65f, 65f, 65f, 65f }) != 260f
                || EnchantCarry(260f, 150f, 90f, EnchantCarryCapDefault) != EnchantCarryCapDefault
                || EnchantCarry(260f, 150f, 120f, EnchantCarryCapDefault) != EnchantCarryCapDefault) { fail.Add("udźwig zaklęć"); }
            if (TotalCarry(1500f, TotalCarryCapDefault) != TotalCarryCapDefault
                || TotalCarry(900f, TotalCarryCapDefault) != 900f || TotalCarry(2000f, 0f) != 2000f) { fail.Add("udźwig całkowity"); }
            // At the cap nothing more fits, and from 0.15 only 0.05 of a 0.10 bonus fits.
            if (CappedAdd(SpeedCap, 0.10f, SpeedCap) != 0f || Math.Abs(CappedAdd(0.15f, 0.10f, SpeedCap) - 0.05f) > 0.00001f) { fail.Add("limit prędkości"); }
            detail = fail.Count == 0 ? "efektów " + s_all.Count : string.Join("; ", fail);
            return fail.Count == 0;
        }

        /// <summary>Opis jednego efektu dla wieży i poleceń.</summary>
        internal static string Describe(Def d, int current, bool yUnit)
        {
            // A null Def gives an empty text. Otherwise the text is the name and lore, then What
            // when it is non-empty, then a level line, then an optional spell line.
            if (d == null) { return ""; }
            StringBuilder s = new StringBuilder();
            s.Append(d.Name).Append(" – ").Append(d.Lore);
            if (d.What.Length > 0) { s.Append(' ').Append(d.What); }
            if (d.Leveled)
            {
                // A leveled entry shows its top-level text (MaxLevel, P3) followed by the
                // fixed-value note.
                s.Append("\n").Append(d.LevelText(MagiaEnchantFxRules.MaxLevel)).Append(" – jedna stała wartość (bez poziomów).");
            }
            else
            {
                s.Append("\nJedna stała wartość (bez poziomów).");
            }
            // The spell line names the payment unit: Y when yUnit is set, eitr otherwise.
            if (d.Spell) { s.Append("\nWzmacnia czar runy; czar płaci ").Append(yUnit ? "przepływem (Y)" : "eitrem").Append(" jak dotąd."); }
            return s.ToString();
        }

        /// <summary>
        /// Formats with the invariant culture, so the digits and sign do not depend on the
        /// machine's locale.
        /// </summary>
        internal static string Num(int v) { return v.ToString(CultureInfo.InvariantCulture); }
    }
}
