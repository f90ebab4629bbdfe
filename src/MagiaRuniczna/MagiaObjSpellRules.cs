/*
 * Holds the rules for spells laid on world objects. It decides which object kinds each rune
 * accepts and whether a cast creates, renews or is refused. It also covers how long a spell lives
 * and the numbers each rune applies: reflected damage, speed-ups, capacity floors and chance
 * rolls. Every member is static and takes plain numbers, strings and flags, so callers supply
 * distances, ages, random rolls and prefab or station names and get back a decision, an adjusted
 * value or a text. Name classifiers answer whether a name belongs to an object kind, Accepts
 * intersects Obj flags with a rune's mask, and Decide turns that result plus any existing spell
 * into a Lay outcome. The SelfTest methods run these rules on fixed inputs and report the first
 * failing group through their out string.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Logika zaklęć na obiektach — oddzielona, żeby można ją sprawdzić bez Unity.</summary>
    public static class MagiaObjSpellRules
    {
        /// <summary>
        /// Each member is one distinct bit, so a single object can carry several kinds at once;
        /// Accepts and Effect test membership with bitwise AND against these values.
        /// </summary>
        [Flags]
        public enum Obj
        {
            None = 0,
            Fireplace = 1 << 0,
            Cooking = 1 << 1,
            Smelter = 1 << 2,
            Bed = 1 << 3,
            Beehive = 1 << 4,
            Door = 1 << 5,
            Wall = 1 << 6,
            Ship = 1 << 7,
            Cart = 1 << 8,
            Sap = 1 << 9,
            Fermenter = 1 << 10,
            Refinery = 1 << 11,
            Cauldron = 1 << 12,
            Ballista = 1 << 13,
            Stakes = 1 << 14,
            Piece = 1 << 15,
            Ore = 1 << 16,
            Craft = 1 << 17,
            Stonecutter = 1 << 18,
            /// <summary>
            /// Sets bits 0 through 18, which are the same nineteen flags that AllObj lists one by
            /// one.
            /// </summary>
            AllKnown = (1 << 19) - 1
        }

        /// <summary>
        /// Result of Decide for one cast on one target: Circle is checked first, then Renew or
        /// OtherRune, then New or Limit.
        /// </summary>
        public enum Lay
        {
            /// <summary>
            /// Returned whenever the rune does not accept the target, before any existing spell or
            /// the player's count is looked at.
            /// </summary>
            Circle,
            New,
            Renew,
            /// <summary>
            /// Covers both a different rune on the object and the same rune laid by another owner,
            /// so an object never ends up with a second spell.
            /// </summary>
            OtherRune,
            /// <summary>
            /// Reachable only when the object has no spell yet; an owner already at the cap can
            /// still renew.
            /// </summary>
            Limit
        }

        public const string DispelKey = "zaklęcie obiektu";
        public const string PrefabName = "MagiaZaklecieObiektu";
        public const string ZTarget = "mr_zo_t";
        public const string ZRune = "mr_zo_r";
        public const string ZOwner = "mr_zo_p";
        public const string ZLocalPos = "mr_zo_lp";
        public const string ZLocalRot = "mr_zo_lr";
        public const string ZFollow = "mr_zo_f";
        /// <summary>
        /// Spell life in seconds, five minutes. Left, Expired and LifeFor all measure against it,
        /// and Clock(Left(0)) renders it as 5:00.
        /// </summary>
        public const float LifeSeconds = 300f;
        /// <summary>
        /// Decide compares the caller's count of active spells with this: a count of 4 still gives
        /// New, a count of 5 gives Limit.
        /// </summary>
        public const int MaxPerPlayer = 5;
        public const float ReachMeters = 10f;
        public const float SignSize = 0.45f;
        public const float SurfaceOff = 0.008f;

        // Kenaz na ogniu 2× paliwa, gotowanie 1.3×
        public const Obj AllObj = Obj.Fireplace | Obj.Cooking | Obj.Smelter | Obj.Bed | Obj.Beehive
            | Obj.Door | Obj.Wall | Obj.Ship | Obj.Cart | Obj.Sap | Obj.Fermenter
            | Obj.Refinery | Obj.Cauldron | Obj.Ballista | Obj.Stakes | Obj.Piece | Obj.Ore
            | Obj.Craft | Obj.Stonecutter;
        public const float KenazFuelMul = 2f;
        public const float KenazCookSpeed = 1.30f;
        public const float FehuSpeed = 1.25f;
        /// <summary>
        /// ExtraBar compares a caller-supplied roll with this value strictly, so a roll of exactly
        /// 0.15 gives no extra bar.
        /// </summary>
        public const double FehuExtraBar = 0.15;
        // Fehu w hucie na rudę: pojemność rudy 20, bez przyspieszenia
        public const int FehuOreCap = 20;
        public const int IngwazComfort = 1;
        public const float SowiloFuelMul = 2f;
        public const float SowiloRangeMul = 1.5f;
        public const float SowiloIntensityMul = 1.3f;
        public const float WunjoRestedBonus = 180f;
        public const float BerkanoSpeed = 1.30f;
        public const int BerkanoHoney = 1;
        /// <summary>
        /// Seconds a door may stay open before DoorClose says it should shut; the comparison is
        /// inclusive.
        /// </summary>
        public const float OthalaCloseAfter = 3f;
        public const float NearMeters = 10f;
        // Naudiz odbija napastnikowi 8 + 20% obrażeń (najwyżej 40, bossom połowę),
        // połowa odbicia naprawia element
        public const float NaudizBase = 8f;
        public const float NaudizPct = 0.20f;
        public const float NaudizMax = 40f;
        public const float NaudizHealShare = 0.5f;
        public const float NaudizBossMul = 0.5f;
        /// <summary>
        /// Minimum gap in seconds between two reflects, checked by NaudizReady.
        /// </summary>
        public const float NaudizCooldown = 0.5f;
        public const float IngwazBuildMul = 0.75f;        // Ingwaz: −25% obrażeń na budowlach w 10 m
        public const float IngwazBuildMeters = 10f;
        public const float LaguzSailMul = 1.10f;          // Laguz: +10% do siły żagla przy wietrze z boku
        /// <summary>
        /// Inclusive bounds in degrees used by SideWind; anything outside them, and NaN, is not
        /// side wind.
        /// </summary>
        public const float SideMinDeg = 45f;
        public const float SideMaxDeg = 135f;
        public const float EihwazHullMul = 0.70f;         // Eihwaz: 30% mniej obrażeń kadłuba
        public const float UruzMassMul = 0.70f;           // Uruz: 30% mniej masy ładunku
        public const int GeboRefineryEvery = 5;           // Gebo: co 5. porcja rafinera albo kotła ekstra
        /// <summary>
        /// CauldronDouble compares strictly: a roll of 0.05 doubles the portion, a roll of 0.10
        /// does not.
        /// </summary>
        public const double GeboCauldronChance = 0.10;
        public const float FehuSapSpeed = 1.25f;          // Fehu: szybciej zbiera się sok i pracuje fermentor
        public const float FehuFermentSpeed = 1.25f;
        public const float TiwazBallistaMul = 1.20f;      // Tiwaz: +20% obrażeń balisty
        public const double TiwazAmmoSave = 0.25;         // i 25% strzałów bez zużycia pocisku
        public const float ThurisazStakeMul = 1.50f;      // Thurisaz: pale zadają 1.5× i odpychają
        public const float ThurisazStakePush = 40f;
        public const float AlgizNoSpawnMeters = 20f;      // Algiz: brak dzikich spawnów w 20 m
        public const float UruzDurabilityMul = 1.25f;     // Uruz: +25% wytrzymałości zrobionego ekwipunku
        public const double PerthoQualityChance = 0.10;   // Pertho: szansa na podniesienie jakości produktu
        public const float KenazSmeltSpeed = 1.25f;       // Kenaz: +25% szybciej przetapiane
        public const float BerkanoFoodMul = 1.25f;        // Berkano: jedzenie z kotła wystarcza dłużej
        public const string KeyUruz = "mr_uruz";
        public const string KeyBerkano = "mr_berkano";

        public const float ReflectReach = 2f;             // dalej niż tyle — to nie cios w Naudiz
        /// <summary>
        /// Radius used by RingXY. With RingPoints set to 64, neighbouring ring points are 2π/64
        /// radians apart on a circle of radius 2.
        /// </summary>
        public const float ObjRadius = 2f;
        public const float RingWidth = 0.03f;
        public const int RingPoints = 64;
        public const float GlyphHeight = 1.15f;
        public const float BoundaryAlpha = 0.55f;
        public const float BoundaryWidth = 0.08f;
        public const float RingShowMeters = 50f;
        public const float SignShowMeters = 80f;

        /// <summary>Tekst u celownika: "zostało M:SS" — do tego, co <see cref="Left"/> liczy.</summary>
        public static string LeftText(float leftSec)
        {
            // NaN is turned into 0 here so the text reads as zero time left instead of NaN
            // reaching Clock; Clock itself clamps negative values.
            return "zostało " + Clock(float.IsNaN(leftSec) ? 0f : leftSec);
        }

        /// <summary>Właściciel albo administrator. Zaklęcie bez właściciela w zapisie zdejmie
        /// każdy, żeby nie zostały nieusuwalne wpisy.</summary>
        public static bool MayDispel(long owner, long me, bool admin)
        {
            // Checked in order: admin first, then an ownerless record with owner 0, then an exact
            // id match. For example, owner 42 and me 42 without admin gives true, while owner 42
            // and me 7 gives false.
            return admin || owner == 0 || (me != 0 && owner == me);
        }

        public static bool IsSmelterName(string prefab)
        {
            // Null or empty names are never smelters.
            if (string.IsNullOrEmpty(prefab)) { return false; }
            string p = prefab.ToLowerInvariant();
            // Case-insensitive substring test, so any prefab containing either word matches;
            // SelfTest573 expects eitrrefinery, charcoal_kiln and windmill to be rejected.
            return p.Contains("smelter") || p.Contains("blastfurnace");
        }

        public static bool IsStonecutterName(string stationName)
        {
            // Case-insensitive substring match; null or empty gives false.
            return !string.IsNullOrEmpty(stationName)
                && stationName.ToLowerInvariant().Contains("stonecutter");
        }

        public static bool IsCraftStation(string stationName)
        {
            // Anything that is neither a cauldron nor a stonecutter counts, including a null or
            // empty name, because both helpers return false for those.
            return !IsCauldronName(stationName) && !IsStonecutterName(stationName);
        }

        public static bool IsStoneName(string itemName, string prefab)
        {
            // Exact, case-sensitive comparison on either value, and one match is enough, so an
            // empty item name with prefab Stone still passes.
            return itemName == "$item_stone" || prefab == "Stone";
        }

        /// <summary>Pertho w rzemiośle: 10% szansy na +1 jakości, nigdy ponad maks.</summary>
        public static int PerthoUp(int quality, int max, double roll)
        {
            // Raises quality only when the roll is strictly below 0.10 and quality is below max:
            // (1, 4, 0.05) gives 2, (1, 4, 0.10) gives 1, and (4, 4, 0.0) stays 4.
            return roll < PerthoQualityChance && quality < max ? quality + 1 : quality;
        }

        /// <summary>Uruz: maksymalna wytrzymałość oznaczonego przedmiotu rośnie o 25%.</summary>
        public static float UruzMax(float max, bool tagged)
        {
            // Only a tagged item changes: 200 with the tag becomes 250, and 200 without it stays
            // 200.
            return tagged ? max * UruzDurabilityMul : max;
        }

        /// <summary>Berkano w kotle: wartość zachowana w przedmiocie ("mr_berkano") — ile porcji z
        /// tego stosu jeszcze wystarcza, nie więcej niż stoi w stosie.</summary>
        public static int BerkanoLeft(string v, int stack)
        {
            int d;
            // A missing or unparsable stored value counts as zero portions.
            if (string.IsNullOrEmpty(v) || !int.TryParse(v, out d)) { return 0; }
            // Clamps into 0..stack, with a negative stack treated as 0: "3" with stack 2 gives 2,
            // and "-4" gives 0.
            return Math.Max(0, Math.Min(d, Math.Max(0, stack)));
        }

        /// <summary>Nowy stan po dodaniu porcji; nie ponad stos.</summary>
        public static int BerkanoAdd(string v, int stack, int made)
        {
            // A negative stack is treated as 0, which forces the result to 0.
            int max = Math.Max(0, stack);
            // Reads the stored count with no stack limit, so it is not cut down before the new
            // portions are added; a negative made adds nothing.
            int sum = BerkanoLeft(v, int.MaxValue) + Math.Max(0, made);
            // Only the sum is capped by the stack: ("2", 10, 3) gives 5, while (null, 2, 5) gives
            // 2.
            return Math.Max(0, Math.Min(max, sum));
        }

        /// <summary>
        /// Uses the same 1.25 factor as BerkanoFoodMul and applies it to any value, including zero
        /// or negative burn times.
        /// </summary>
        public static float BerkanoTime(float burn) { return burn * 1.25f; }  // 20 min → 25 min

        /// <summary>Czy kwadrat odległości mieści się w zasięgu; zasięg 0 to brak zasięgu.</summary>
        public static bool InStationRange(float sqrDist, float range)
        {
            // Works on squared values so the caller can skip a square root. A range of 0 or less
            // disables the check; with range 20, a squared distance of 399 is inside and 401 is
            // outside.
            return range > 0f && sqrDist <= range * range;
        }

        /// <summary>
        /// Strictly below 0.25 saves the shot: a roll of 0.20 saves ammo, 0.25 does not.
        /// </summary>
        public static bool AmmoSaved(double roll) { return roll < TiwazAmmoSave; }

        public static bool IsStakesName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return false; }
            string p = prefab.ToLowerInvariant();
            // Case-insensitive; either substring counts, so piece_dvergr_sharpstakes matches while
            // piece_stakewall, which contains neither, does not.
            return p.Contains("sharpstakes") || p.Contains("spikes");
        }

        /// <summary>
        /// Never weakens a stronger push: 10 becomes 40, and 80 stays 80.
        /// </summary>
        public static float StakePush(float cur)
        {
            return Math.Max(cur, ThurisazStakePush);   // co najmniej odepchnięcie Thurisaz
        }

        /// <summary>Algiz: brak dzikich spawnów w <see cref="AlgizNoSpawnMeters"/>.</summary>
        public static bool InNoSpawn(float sqrDist)
        {
            // Inclusive check of the squared distance against 20 squared, which is 400: 19.9 m is
            // inside and 20.1 m is outside.
            return sqrDist <= AlgizNoSpawnMeters * AlgizNoSpawnMeters;
        }

        /// <summary>Odbicie Naudiz: 8 + 20% obrażeń, nie więcej niż 40; boss połowę. 0 = nie
        /// odbija (zero, ujemne, NaN).</summary>
        public static float NaudizReflect(float dealt, bool boss)
        {
            // NaN, infinities and non-positive hits are rejected first, so the arithmetic below
            // only ever sees finite positive damage.
            if (float.IsNaN(dealt) || float.IsInfinity(dealt) || dealt <= 0f) { return 0f; }
            // Computes 8 + 0.2·dealt and caps it at 40: 10 gives 10, 100 gives 28, and 1000 gives
            // 208, which is capped to 40.
            float full = Math.Min(NaudizMax, NaudizBase + NaudizPct * dealt);
            // Boss halving happens after the cap, so a boss hit of 1000 reflects 20.
            return boss ? full * NaudizBossMul : full;
        }

        /// <summary>Napastnik musi stać przy samym elemencie, żeby odbicie go dosięgło.</summary>
        public static bool InReflectReach(float dist)
        {
            // Inclusive range from 0 to 2 m; NaN and negative distances fail.
            return !float.IsNaN(dist) && dist >= 0f && dist <= ReflectReach;
        }

        /// <summary>Połowa odbicia naprawia ten sam element; 0 = nie naprawia.</summary>
        public static float NaudizHeal(float reflect)
        {
            // A zero or negative reflect heals nothing; a reflect of 40 heals 20.
            return reflect > 0f ? reflect * NaudizHealShare : 0f;
        }

        /// <summary>Obrażenie po odjęciu naprawy; naprawa nie podnosi zdrowia ponad maksimum.</summary>
        public static float HealedDamage(float damage, float heal, float cur, float max)
        {
            // A negative result means net healing. The second term floors the result at cur − max,
            // so cur minus the returned value never exceeds max. For example, (30, 10) at 500/500
            // gives 20; (5, 20) at 490/500 gives max(−15, −10) = −10, which brings health back to
            // 500; and (5, 20) at 500/500 gives 0.
            return Math.Max(damage - Math.Max(0f, heal), cur - max);
        }

        /// <summary>Odstęp 0.5 s między odbiciami.</summary>
        public static bool NaudizReady(float now, float last)
        {
            // Ready once 0.5 s have passed since the last reflect. A now earlier than last also
            // counts as ready, so a timer that moved backwards cannot block reflects indefinitely.
            return (now - last) >= NaudizCooldown || now < last;
        }

        /// <summary>45°–135°: wiatr z boku.</summary>
        public static bool SideWind(float deg)
        {
            // Inclusive at both ends: 90 counts as side wind, while 10 and 170 do not.
            return deg >= SideMinDeg && deg <= SideMaxDeg;
        }

        /// <summary>Gebo: co 5. porcja rafinera/kotła ekstra.</summary>
        public static bool GeboExtra(int produced)
        {
            // True on 5, 10, 15 and so on; zero never counts, even though 0 % 5 is 0, and negative
            // counts never count either.
            return produced > 0 && produced % GeboRefineryEvery == 0;
        }

        /// <summary>Gebo w kotle: 10% szansy na porcję podwójną.</summary>
        public static bool CauldronDouble(double roll)
        {
            return roll < GeboCauldronChance;
        }

        /// <summary>Mur/brama/drzwi: po nazwie prefabu. Pale nie są murem.</summary>
        public static bool IsWallName(string prefab)
        {
            // Null or empty names are not walls.
            if (string.IsNullOrEmpty(prefab)) { return false; }
            string p = prefab.ToLowerInvariant();
            // Stake names are rejected before the wall words are tested, so a name that contains a
            // stake word and a wall word is still never a wall.
            if (p.Contains("sharpstakes") || p.Contains("spikes")) { return false; }
            // Case-insensitive substring matches: stone_wall_2x1, piece_stakewall, wood_door and
            // iron_gate match, while iron_grate does not, because grate does not contain gate.
            return p.Contains("wall") || p.Contains("door") || p.Contains("gate") || p.Contains("palisade");
        }

        public static bool IsRefineryName(string prefab)
        {
            // Case-insensitive substring test; a plain smelter name does not match.
            return !string.IsNullOrEmpty(prefab) && prefab.ToLowerInvariant().Contains("eitrrefinery");
        }

        public static bool IsCauldronName(string stationName)
        {
            // Case-insensitive substring test; IsCraftStation also uses it to exclude cauldrons.
            return !string.IsNullOrEmpty(stationName) && stationName.ToLowerInvariant().Contains("cauldron");
        }

        /// <summary>Jaki obiekt runa może przyjąć.</summary>
        public static Obj Accepts(MagiaRuneId rune, Obj have)
        {
            // Returns only the flags of have that fall inside the rune's mask, so None means the
            // rune cannot be laid there. For example, Pertho with Smelter|Ore gives Ore alone. No
            // mask below includes Stonecutter, so an object flagged only as a stonecutter is never
            // accepted.
            switch (rune)
            {
                case MagiaRuneId.Kenaz:
                    return have & (Obj.Fireplace | Obj.Cooking | Obj.Ore);
                case MagiaRuneId.Fehu:
                    return have & (Obj.Smelter | Obj.Sap | Obj.Fermenter);
                case MagiaRuneId.Ingwaz:
                    return have & (Obj.Fireplace | Obj.Door | Obj.Wall);
                case MagiaRuneId.Naudiz:
                    return have & (Obj.Door | Obj.Wall);
                case MagiaRuneId.Laguz:
                    return have & Obj.Ship;
                case MagiaRuneId.Eihwaz:
                    return have & (Obj.Ship | Obj.Cart);
                case MagiaRuneId.Uruz:
                    return have & (Obj.Cart | Obj.Craft);
                case MagiaRuneId.Gebo:
                    return have & (Obj.Refinery | Obj.Cauldron);
                case MagiaRuneId.Light:
                    return have & Obj.Fireplace;
                case MagiaRuneId.Wunjo:
                    return have & Obj.Bed;
                case MagiaRuneId.Berkano:
                    return have & (Obj.Beehive | Obj.Cauldron);
                case MagiaRuneId.Shelter:
                    return have & Obj.Door;
                case MagiaRuneId.Tiwaz:
                    return have & Obj.Ballista;
                case MagiaRuneId.Thurisaz:
                    return have & Obj.Stakes;
                case MagiaRuneId.Algiz:
                    return have & Obj.Piece;
                case MagiaRuneId.Pertho:
                    return have & (Obj.Ore | Obj.Craft);
                // Any rune not listed accepts nothing; SelfTest567 expects this for Isaz and
                // Mannaz.
                default:
                    return Obj.None;
            }
        }

        /// <summary>
        /// Passing every object flag asks whether the rune has any mask at all.
        /// </summary>
        public static bool Supported(MagiaRuneId rune) { return Accepts(rune, AllObj) != Obj.None; }

        /// <summary>Punkt i-ty pierścienia o promieniu <see cref="ObjRadius"/>.</summary>
        public static void RingXY(int i, out float x, out float y)
        {
            // Point i sits at i/64 of a full turn, so i = 16 gives a quarter turn and (x, y) ≈ (0,
            // 2). Since sine and cosine are periodic, indices outside 0..63 land on the same
            // points.
            double a = 2 * Math.PI * i / RingPoints;
            x = (float)(Math.Cos(a) * ObjRadius);
            y = (float)(Math.Sin(a) * ObjRadius);
        }

        /// <summary>Atak z księgą w ręku na obiekt, który przyjmuje runę, nie używa obiektu.</summary>
        public static bool BlocksUse(bool bookInHand, bool attackHeld, bool objectAccepts)
        {
            // All three conditions must hold; with the book stowed or the attack released, normal
            // use goes through.
            return bookInHand && attackHeld && objectAccepts;
        }

        // E należy do zaklęcia, gdy księga jest w ręku, chyba że gracz siedzi lub steruje,
        // cel jest mod-uprawą albo działa wanilia (drzwi, zbieranie, skrzynia) i nie trwa rzucanie.
        public static bool BookOwnsE(bool keyOn, bool bookInHand, bool attachedOrSteering,
            bool modTarget)
        {
            // Shorthand with no vanilla exemption and no cast in progress, so only the key, the
            // book and the two exemptions decide.
            return BookOwnsE(keyOn, bookInHand, attachedOrSteering, modTarget, false, false);
        }

        public static bool BookOwnsE(bool keyOn, bool bookInHand, bool attachedOrSteering,
            bool modTarget, bool vanillaExempt, bool casting)
        {
            // Sitting, steering or aiming at a mod target always hands E back, even while casting.
            bool exempt = attachedOrSteering || modTarget;
            // A vanilla-exempt target takes E back unless a cast is in progress. For example, key
            // on, book in hand, vanillaExempt true and casting false gives false, while the same
            // with casting true gives true.
            return keyOn && bookInHand && !exempt && (!vanillaExempt || casting);
        }

        // Co wanilia robi klawiszem E na wskazanym celu: drzwi, zbieranie, skrzynia.
        public static bool Exempt(bool door, bool pickup, bool container)
        {
            // Any one of the three kinds of target is enough.
            return door || pickup || container;
        }

        /// <summary>
        /// Returns the negation of its argument: true when the target is not a mod target.
        /// </summary>
        public static bool Exempt602(bool modTarget) { return !modTarget; }

        /// <param name="existingRune">-1 gdy obiekt nie ma zaklęcia.</param>
        public static Lay Decide(bool accepted, int existingRune, bool existingMine,
            MagiaRuneId rune, int ownActive)
        {
            if (!accepted) { return Lay.Circle; }      // obiekt, którego runa nie ciągnie, zwykły krąg
            if (existingRune >= 0)
            {
                // The rune is compared as a byte with the stored id. Only the same rune owned by
                // the caller renews; any other existing spell gives OtherRune, whatever the
                // caller's count.
                return existingRune == (byte)rune && existingMine ? Lay.Renew : Lay.OtherRune;
            }
            // The per-player cap applies only to brand-new spells: ownActive 4 gives New, and 5
            // gives Limit.
            return ownActive < MaxPerPlayer ? Lay.New : Lay.Limit;
        }

        /// <summary>Zaklęcie na obiekcie żyje najwyżej <see cref="LifeSeconds"/>.</summary>
        public static float LifeFor(string prefab, float circleLife)
        {
            // Only the object-spell prefab is capped: a circle life of 600 becomes 300 for it, 120
            // stays 120, and every other prefab keeps circleLife unchanged.
            return prefab == PrefabName ? Math.Min(circleLife, LifeSeconds) : circleLife;
        }

        /// <summary>Czy pokazać znak z tej odległości.</summary>
        public static bool Shown(float sqrDist, float meters)
        {
            // Compares squared distance with squared meters; a NaN distance hides the sign.
            return !float.IsNaN(sqrDist) && sqrDist <= meters * meters;
        }

        /// <summary>Kolejność: starsze zaklęcie ma pierwszeństwo, przy tym samym czasie
        /// rozstrzyga gracz, potem identyfikator.</summary>
        public static bool Older(long bornA, long userA, uint idA,
            long bornB, long userB, uint idB)
        {
            // Compares birth time first, then user id, then object id. When all three are equal it
            // returns false in both directions, so Older(a, a) is false.
            return bornA != bornB ? bornA < bornB
                : userA != userB ? userA < userB : idA < idB;
        }

        public static float Left(float ageSeconds)
        {
            // A NaN age counts as fully spent and gives 0. Otherwise the result is 300 minus the
            // age, clamped at 0, so an age of 299.2 leaves 0.8.
            return Math.Max(0f, LifeSeconds - (float.IsNaN(ageSeconds) ? LifeSeconds : ageSeconds));
        }

        public static bool Expired(float ageSeconds)
        {
            // NaN counts as expired. The bound is inclusive: an age of 299 still lives and 300 is
            // expired.
            return float.IsNaN(ageSeconds) || ageSeconds >= LifeSeconds;
        }

        public static string Clock(float seconds)
        {
            // Rounds up so any fraction of a second still shows: 0.8 becomes 1, giving "0:01", and
            // 300 gives "5:00"; negative input is clamped to 0.
            int s = (int)Math.Ceiling(Math.Max(0f, seconds));
            // Minutes are not padded, seconds always have two digits, so 65 gives "1:05".
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        /// <summary>Fehu na hucie podnosi pojemność rudy do 20; nieznana pojemność (0) zostaje.</summary>
        public static int OreCap(int gameCap, bool fehu)
        {
            // A capacity of 0 is kept as unknown; otherwise capacity is raised to at least 20, so
            // 10 becomes 20 and 30 stays 30.
            return fehu && gameCap > 0 ? Math.Max(gameCap, FehuOreCap) : gameCap;
        }

        /// <summary>Przyspieszenie Fehu (×1.25) poza hutą na rudę; na hucie bez przyspieszenia.</summary>
        public static float FehuSpeedFor(bool oreSmelter) { return oreSmelter ? 1f : FehuSpeed; }

        /// <summary>Czas skrócony przyspieszeniem; przyspieszenie ≤ 0 nic nie zmienia.</summary>
        public static float Faster(float seconds, float speed)
        {
            // Divides the time by the speed, so 1.25 turns 10 s into 8 s and 1.30 turns 13 s into
            // 10 s; a zero or negative speed leaves the time unchanged.
            return speed > 0f ? seconds / speed : seconds;
        }

        /// <summary>Fehu: 15% szansy na dodatkowy sztabek.</summary>
        public static bool ExtraBar(double roll) { return roll < FehuExtraBar; }

        /// <summary>Wunjo przedłuża Wypoczęty tylko raz na ten sam efekt.</summary>
        public static bool RestedBoost(float time, float ttl, float lastBoostedTtl, bool sameEffect)
        {
            // Fires only at time 0. When the effect is the same one, it is refused if ttl equals
            // the ttl last boosted, so (0, 660, 660, true) gives false and (0, 480, −1, false)
            // gives true.
            return time == 0f && (!sameEffect || ttl != lastBoostedTtl);
        }

        public static bool DoorClose(int state, float openFor)
        {
            // Any non-zero state counts as open, including negative values; open for 3 s or longer
            // means close.
            return state != 0 && openFor >= OthalaCloseAfter;
        }

        public static string RuneName(MagiaRuneId r)
        {
            // Light is displayed as Sowilo, Shelter as Othala and Jeran as Jera; every other rune
            // uses its enum name through ToString.
            switch (r)
            {
                case MagiaRuneId.Kenaz: return "Kenaz";
                case MagiaRuneId.Fehu: return "Fehu";
                case MagiaRuneId.Ingwaz: return "Ingwaz";
                case MagiaRuneId.Light: return "Sowilo";
                case MagiaRuneId.Wunjo: return "Wunjo";
                case MagiaRuneId.Berkano: return "Berkano";
                case MagiaRuneId.Shelter: return "Othala";
                case MagiaRuneId.Jeran: return "Jera";
                default: return r.ToString();
            }
        }

        public static string Effect(MagiaRuneId r, Obj o)
        {
            switch (r)
            {
                // Ore is tested before Cooking, so an object with both flags gets the smelting
                // text; anything else gets the fuel text.
                case MagiaRuneId.Kenaz:
                    return (o & Obj.Ore) != 0 ? "przetapianie +25%"
                        : (o & Obj.Cooking) != 0 ? "gotowanie +30%"
                        : "paliwo starcza 2× dłużej";
                case MagiaRuneId.Fehu:
                    return (o & Obj.Ore) != 0 ? "pojemność rudy 20 (bez przyspieszenia)" : "praca +25%";
                case MagiaRuneId.Ingwaz:
                    return (o & Obj.Fireplace) != 0
                        ? "komfort +1 przy ogniu, budowle w 10 m −25% obrażeń od stworów"
                        : "budowle w 10 m −25% obrażeń od stworów";
                case MagiaRuneId.Naudiz:
                    return "stwór, który uderzy: 8 + 20% obrażeń (max 40), połowa naprawia element";
                case MagiaRuneId.Laguz:
                    return "żagiel +10% przy wietrze z boku";
                case MagiaRuneId.Eihwaz:
                    return "−30% obrażeń kadłuba";
                case MagiaRuneId.Uruz:
                    return (o & Obj.Craft) != 0
                        ? "zrobione i ulepszone przedmioty: wytrzymałość +25%"
                        : "masa ładunku −30%";
                case MagiaRuneId.Gebo:
                    // The Cauldron flag wins over Refinery when both are present.
                    return (o & Obj.Cauldron) != 0 ? "10% szansy na podwójną porcję"
                        : "+20% eitru (co 5. porcja ekstra)";
                case MagiaRuneId.Light:
                    return "jaśniej (+50% zasięgu) i paliwo 2× dłużej";
                case MagiaRuneId.Wunjo:
                    return "wypoczęty +3 min";
                case MagiaRuneId.Berkano:
                    return (o & Obj.Cauldron) != 0 ? "jedzenie z kotła działa 25% dłużej"
                        : "miód +30% szybciej, +1 miejsce";
                case MagiaRuneId.Shelter:
                    return "drzwi same się zamykają po 3 s";
                case MagiaRuneId.Tiwaz:
                    return "balista +20% obrażeń, 25% strzałów bez zużycia pocisku";
                case MagiaRuneId.Thurisaz:
                    return "pale: obrażenia ×1,5 i odepchnięcie";
                case MagiaRuneId.Algiz:
                    return "brak spawnu dzikich stworów w 20 m";
                case MagiaRuneId.Pertho:
                    // Ore selects the extra-bar text; every other object, including Craft, gets
                    // the quality text.
                    return (o & Obj.Ore) != 0
                        ? "15% szansy na dodatkowy sztabek (huta na węgiel)"
                        : "10% szansy na +1 poziom jakości (nie ponad maks.; razem ze słupem"
                            + " i amuletem Pertho najwyżej 25%)";
                // Runes without a description return an empty string, which the self-tests treat
                // as a missing text.
                default: return "";
            }
        }

        /// <summary>
        /// Same texts in English, with the cases in a different order but the same flag checks and
        /// the same priority between flags.
        /// </summary>
        public static string EffectEn(MagiaRuneId r, Obj o)
        {
            switch (r)
            {
                case MagiaRuneId.Kenaz:
                    return (o & Obj.Ore) != 0 ? "smelting +25%"
                        : (o & Obj.Cooking) != 0 ? "cooking +30%"
                        : "fuel lasts 2× longer";
                case MagiaRuneId.Fehu:
                    return (o & Obj.Ore) != 0 ? "ore capacity 20 (no speed-up)" : "work +25%";
                case MagiaRuneId.Ingwaz:
                    return (o & Obj.Fireplace) != 0
                        ? "comfort +1 by the fire, buildings within 10 m take 25% less damage from creatures"
                        : "buildings within 10 m take 25% less damage from creatures";
                case MagiaRuneId.Light:
                    return "brighter (+50% light range) and fuel lasts 2× longer";
                case MagiaRuneId.Wunjo:
                    return "rested +3 min";
                case MagiaRuneId.Berkano:
                    return (o & Obj.Cauldron) != 0 ? "food from the cauldron lasts 25% longer"
                        : "honey 30% faster, +1 capacity";
                case MagiaRuneId.Shelter:
                    return "doors close by themselves after 3 s";
                case MagiaRuneId.Tiwaz:
                    return "ballista +20% damage, 25% of shots use no ammo";
                case MagiaRuneId.Thurisaz:
                    return "stakes: damage ×1.5 and knockback";
                case MagiaRuneId.Algiz:
                    return "no wild creature spawns within 20 m";
                case MagiaRuneId.Pertho:
                    return (o & Obj.Ore) != 0
                        ? "15% chance of an extra bar (coal-fuelled smelter)"
                        : "10% chance of +1 quality level (not above max; together with a"
                            + " Pertho pillar and amulet at most 25%)";
                case MagiaRuneId.Naudiz:
                    return "a creature that strikes it takes 8 + 20% of the damage (max 40), half repairs the piece";
                case MagiaRuneId.Laguz:
                    return "sail +10% with side wind";
                case MagiaRuneId.Eihwaz:
                    return "−30% hull damage";
                case MagiaRuneId.Uruz:
                    return (o & Obj.Craft) != 0
                        ? "crafted and upgraded items: durability +25%"
                        : "cargo mass −30%";
                case MagiaRuneId.Gebo:
                    return (o & Obj.Cauldron) != 0 ? "10% chance of a double portion"
                        : "+20% eitr (every 5th batch extra)";
                // An empty string here marks a missing description, just as in Effect.
                default: return "";
            }
        }

        /// <summary>Tabela runa → obiekt (0.40.573): Uruz i Pertho także w rzemiośle; Pertho nie
        /// nakłada się na wóz, kocioł, element budowli ani kamieniarza.</summary>
        public static bool SelfTest573(out string detail)
        {
            // Each condition checks one row of the rune-to-object table; the first group that
            // fails sets detail and returns false, so later groups are not run.
            if (Accepts(MagiaRuneId.Uruz, Obj.Craft) == Obj.None
                || Accepts(MagiaRuneId.Pertho, Obj.Craft) == Obj.None
                || Accepts(MagiaRuneId.Pertho, Obj.Cart | Obj.Cauldron | Obj.Piece | Obj.Stonecutter) != Obj.None
                || Accepts(MagiaRuneId.Pertho, Obj.Smelter | Obj.Ore) != Obj.Ore
                || Accepts(MagiaRuneId.Ingwaz, Obj.Stonecutter) != Obj.None
                || Accepts(MagiaRuneId.Kenaz, Obj.Ore) == Obj.None
                || Accepts(MagiaRuneId.Fehu, Obj.Ore) != Obj.None
                || Accepts(MagiaRuneId.Berkano, Obj.Cauldron) == Obj.None
                || Accepts(MagiaRuneId.Uruz, Obj.Cauldron) != Obj.None)
            { detail = "tabela 573"; return false; }
            // Station names are passed with their leading $ because the classifiers match
            // substrings, not whole names.
            if (!IsCraftStation("$piece_workbench") || !IsCraftStation("$piece_forge")
                || !IsCraftStation("$piece_blackforge") || !IsCraftStation("$piece_artisanstation")
                || !IsCraftStation("$piece_magetable") || IsCraftStation("$piece_cauldron")
                || IsCraftStation("$piece_stonecutter") || !IsStonecutterName("$piece_stonecutter"))
            { detail = "stacje rzemieślnicze"; return false; }
            if (!IsSmelterName("smelter") || !IsSmelterName("blastfurnace")
                || IsSmelterName("eitrrefinery") || IsSmelterName("charcoal_kiln")
                || IsSmelterName("windmill"))
            { detail = "huta i piec hutniczy"; return false; }
            // Losowanie < 0.10 poniżej maks. daje quality+1; Uruz 200 → 250, bez tagu 200
            if (PerthoUp(1, 4, 0.05) != 2 || PerthoUp(1, 4, 0.10) != 1 || PerthoUp(4, 4, 0.0) != 4
                || UruzMax(200f, true) != 250f || UruzMax(200f, false) != 200f)
            { detail = "Pertho 10% bez przekroczenia maks., Uruz +25%"; return false; }
            // Porcje Berkano — wartość z przedmiotu, nie więcej niż stos
            if (BerkanoLeft("3", 2) != 2 || BerkanoLeft("x", 5) != 0 || BerkanoLeft("-4", 5) != 0
                || BerkanoAdd("2", 10, 3) != 5 || BerkanoAdd(null, 2, 5) != 2 || BerkanoTime(1200f) != 1500f)
            { detail = "porcje Berkano w stosie"; return false; }
            // InStationRange is exercised here with the 20 m constant: a squared distance of 399
            // is inside, 401 is outside, and a range of 0 refuses even 1.
            if (!IsStoneName("$item_stone", "") || !IsStoneName("", "Stone")
                || IsStoneName("$item_wood", "Wood")
                || !InStationRange(399f, AlgizNoSpawnMeters) || InStationRange(401f, AlgizNoSpawnMeters)
                || InStationRange(1f, 0f))
            { detail = "kamień w zasięgu kamieniarza"; return false; }
            // Fehu na hucie: pojemność rudy 20, bez przyspieszenia
            if (OreCap(10, true) != FehuOreCap || OreCap(10, false) != 10 || OreCap(0, true) != 0
                || OreCap(30, true) != 30 || FehuSpeedFor(true) != 1f || FehuSpeedFor(false) != FehuSpeed)
            { detail = "Fehu na hucie: pojemność 20, bez przyspieszenia"; return false; }
            // 10 / 1.25 is exactly 8 in float. This group also requires a Polish Pertho text for
            // Craft and different English Uruz texts for Craft and Cart.
            if (Faster(10f, FehuSpeed) != 8f
                || Effect(MagiaRuneId.Pertho, Obj.Craft) == ""
                || EffectEn(MagiaRuneId.Uruz, Obj.Craft) == EffectEn(MagiaRuneId.Uruz, Obj.Cart))
            { detail = "Kenaz +25%, opisy"; return false; }
            detail = "Uruz +25% wytrzymałości i Pertho 10% na +1 jakości (stacje rzemieślnicze), Ingwaz bez kamieniarza (0.40.599), Kenaz huta +25%, Fehu huta 20 rudy, Pertho huta 15% sztabka (0.40.589), Berkano jedzenie +25%";
            return true;
        }

        /// <summary>Tabela runa → obiekt (0.40.570): Tiwaz na balistę, Thurisaz na pale, Algiz na
        /// dowolny element budowli.</summary>
        public static bool SelfTest570(out string detail)
        {
            // Pertho must reject every flag apart from Ore and Craft; Tiwaz and Thurisaz must
            // ignore plain walls and pieces.
            if (Accepts(MagiaRuneId.Tiwaz, Obj.Ballista) == Obj.None
                || Accepts(MagiaRuneId.Tiwaz, Obj.Wall | Obj.Piece) != Obj.None
                || Accepts(MagiaRuneId.Thurisaz, Obj.Stakes) == Obj.None
                || Accepts(MagiaRuneId.Thurisaz, Obj.Wall | Obj.Piece) != Obj.None
                || Accepts(MagiaRuneId.Algiz, Obj.Piece) == Obj.None
                || Accepts(MagiaRuneId.Algiz, Obj.Ship) != Obj.None
                || Accepts(MagiaRuneId.Pertho, AllObj & ~(Obj.Ore | Obj.Craft)) != Obj.None)
            { detail = "tabela 570"; return false; }
            if (!IsStakesName("piece_sharpstakes") || !IsStakesName("piece_dvergr_sharpstakes")
                || IsStakesName("piece_stakewall") || IsWallName("piece_sharpstakes"))
            { detail = "pale po nazwie"; return false; }
            // Expects a roll of 0.20 to save ammo and a roll of 0.25 not to. StakePush must raise
            // 10 to 40 and keep 80, and Algiz must hold 19.9 m while 20.1 m is outside.
            if (!AmmoSaved(0.20) || AmmoSaved(TiwazAmmoSave) || StakePush(10f) != ThurisazStakePush
                || StakePush(80f) != 80f || !InNoSpawn(19.9f * 19.9f)
                || InNoSpawn((AlgizNoSpawnMeters + 0.1f) * (AlgizNoSpawnMeters + 0.1f)))
            { detail = "liczby 570"; return false; }
            if (Effect(MagiaRuneId.Tiwaz, Obj.Ballista) == "" || EffectEn(MagiaRuneId.Algiz, Obj.Piece) == "")
            { detail = "opisy 570"; return false; }
            detail = "Tiwaz balista ×1,2 i 25% bez pocisku, Thurisaz pale ×1,5 + odepchnięcie, Algiz brak spawnu w 20 m";
            return true;
        }

        /// <summary>Tabela runa → obiekt (568): Naudiz i Ingwaz widzą mur, Laguz statek, Eihwaz
        /// statek i wóz, Gebo rafinerię i kocioł, Fehu sok i fermentor; Pertho poza stacjami
        /// rzemieślniczymi nie nakłada się na obiekty.</summary>
        public static bool SelfTest568(out string detail)
        {
            // Each row pairs a rune with an object kind it must accept or refuse; the final row
            // repeats the Pertho restriction from SelfTest570.
            if (Accepts(MagiaRuneId.Naudiz, Obj.Wall) == Obj.None
                || Accepts(MagiaRuneId.Naudiz, Obj.Door) == Obj.None
                || Accepts(MagiaRuneId.Laguz, Obj.Ship) == Obj.None
                || Accepts(MagiaRuneId.Laguz, Obj.Cart) != Obj.None
                || Accepts(MagiaRuneId.Eihwaz, Obj.Cart) == Obj.None
                || Accepts(MagiaRuneId.Uruz, Obj.Ship) != Obj.None
                || Accepts(MagiaRuneId.Gebo, Obj.Cauldron) == Obj.None
                || Accepts(MagiaRuneId.Fehu, Obj.Fermenter) == Obj.None
                || Accepts(MagiaRuneId.Pertho, AllObj & ~(Obj.Ore | Obj.Craft)) != Obj.None)
            { detail = "tabela 568 (Pertho poza stacjami rzemieślniczymi nie nakłada się na obiekty – Olaf 16:05, 17:55)"; return false; }
            // Naudiz 8 + 20% (max 40), boss połowę
            if (NaudizReflect(10f, false) != 10f || NaudizReflect(100f, false) != 28f
                || NaudizReflect(1000f, false) != NaudizMax || NaudizReflect(1000f, true) != 20f
                || NaudizReflect(0f, false) != 0f || NaudizHeal(40f) != 20f)
            { detail = "Naudiz 8 + 20%, max 40, bossy połowę"; return false; }
            // Checks the healing floor with the three cases traced at HealedDamage: 20, −10 and 0.
            if (HealedDamage(30f, 10f, 500f, 500f) != 20f || HealedDamage(5f, 20f, 490f, 500f) != -10f
                || HealedDamage(5f, 20f, 500f, 500f) != 0f)
            { detail = "naprawa nie ponad pełne zdrowie"; return false; }
            // Side wind must hold at 90° and fail at 10° and 170°. Gebo must trigger on the 5th
            // portion but not the 4th, and the cauldron must double at 0.05 but not at 0.10.
            if (!SideWind(90f) || SideWind(10f) || SideWind(170f) || !GeboExtra(5) || GeboExtra(4)
                || !CauldronDouble(0.05) || CauldronDouble(0.10))
            { detail = "Laguz z boku, Gebo co 5., kocioł 10%"; return false; }
            if (!IsWallName("stone_wall_2x1") || !IsWallName("piece_stakewall")
                || !IsWallName("wood_door") || !IsWallName("iron_gate")
                || IsWallName("piece_sharpstakes") || IsWallName("wood_floor") || IsWallName("iron_grate"))
            { detail = "rozpoznanie murów"; return false; }
            detail = "Naudiz/Ingwaz mury, Laguz/Eihwaz statek, Eihwaz/Uruz wózek, Gebo rafineria/kocioł, Fehu sok/fermentor";
            return true;
        }

        /// <summary>Podstawowa tabela runa → obiekt (567), decyzja o nałożeniu, czas życia,
        /// przyspieszenia, Wunjo i Othala.</summary>
        public static bool SelfTest567(out string detail)
        {
            // Basic table rows, plus Isaz and Mannaz must not be supported at all.
            if (Accepts(MagiaRuneId.Kenaz, Obj.Fireplace) == Obj.None || Accepts(MagiaRuneId.Kenaz, Obj.Cooking) == Obj.None
                || Accepts(MagiaRuneId.Fehu, Obj.Fireplace) != Obj.None || Accepts(MagiaRuneId.Fehu, Obj.Smelter) == Obj.None
                || Accepts(MagiaRuneId.Wunjo, Obj.Bed) == Obj.None || Accepts(MagiaRuneId.Berkano, Obj.Beehive) == Obj.None
                || Accepts(MagiaRuneId.Shelter, Obj.Door) == Obj.None || Accepts(MagiaRuneId.Light, Obj.Fireplace) == Obj.None
                || Accepts(MagiaRuneId.Ingwaz, Obj.Fireplace) == Obj.None
                || Supported(MagiaRuneId.Isaz) || Supported(MagiaRuneId.Mannaz)
                || Accepts(MagiaRuneId.Ingwaz, Obj.Bed) != Obj.None)
            { detail = "tabela runa → obiekt (567)"; return false; }
            // Walks every Lay outcome: not accepted, below and at the cap, renewal at the cap, a
            // different stored rune, and the same rune owned by someone else.
            if (Decide(false, -1, false, MagiaRuneId.Kenaz, 0) != Lay.Circle
                || Decide(true, -1, false, MagiaRuneId.Kenaz, MaxPerPlayer - 1) != Lay.New
                || Decide(true, -1, false, MagiaRuneId.Kenaz, MaxPerPlayer) != Lay.Limit
                || Decide(true, 8, true, MagiaRuneId.Kenaz, MaxPerPlayer) != Lay.Renew
                || Decide(true, 19, true, MagiaRuneId.Kenaz, 0) != Lay.OtherRune
                || Decide(true, 8, false, MagiaRuneId.Kenaz, 0) != Lay.OtherRune)
            { detail = "bez obiektu krąg, limit 5, odnowienie, jedno zaklęcie na obiekt"; return false; }
            // An age of 299.2 must still show "0:01" because Clock rounds up.
            if (Expired(LifeSeconds - 1f) || !Expired(LifeSeconds) || Clock(Left(0f)) != "5:00"
                || Clock(Left(LifeSeconds - 0.8f)) != "0:01")
            { detail = "5 min"; return false; }
            // Uses a small tolerance instead of exact equality for the float divisions.
            if (System.Math.Abs(Faster(10f, FehuSpeed) - 8f) > 0.0001f || !ExtraBar(0.14) || ExtraBar(FehuExtraBar)
                || System.Math.Abs(Faster(13f, KenazCookSpeed) - 10f) > 0.0001f)
            { detail = "Fehu +25% i 15% (0.40.573), Kenaz +30%"; return false; }
            // A door with state −1 open for 2.5 s must stay open, and a closed door with state 0
            // must never close even after 9 s.
            if (!RestedBoost(0f, 480f, -1f, false) || RestedBoost(0f, 660f, 660f, true)
                || RestedBoost(12f, 480f, -1f, false) || !DoorClose(1, OthalaCloseAfter)
                || DoorClose(0, 9f) || DoorClose(-1, OthalaCloseAfter - 0.5f))
            { detail = "Wunjo raz na odpoczynek, Othala 3 s"; return false; }
            detail = "Kenaz/Fehu/Ingwaz/Sowilo/Wunjo/Berkano/Othala na obiektach, 5 min, limit 5, jedno zaklęcie na obiekt, bez obiektu zwykły krąg";
            return true;
        }
    }
}
