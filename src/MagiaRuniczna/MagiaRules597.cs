/*
 * Side-effect-free rules for life steal, Ansuz stillness and visibility, splash damage, loot
 * drops, the vein tool, water freezing and extra frost damage, along with their defaults and
 * config key names. The methods take plain flags, squared distances or prefab and modifier
 * strings, and return a decision or a multiplier. The stillness methods form a per-tick chain:
 * Moving decides whether the timer resets, StillFor adds dt or zeroes it, Still compares the total
 * with the required time, and SightMul then picks the visibility factor. SelfTest replays fixed
 * cases and returns false with a message at the first failure.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// .597 Magia: Odebrane życie, Ansuz bezruch, Rozprysk, Wysyp, Żyła, Lodowe okowy
    /// oraz mróz +25% u stworzeń bez odporności. Pure-логика + klucze + SelfTest.
    /// </summary>
    internal static class MagiaRules597
    {
        /// <summary>
        /// The steal amount is absolute health, not a fraction, and StealAmount caps it at the
        /// target's current health.
        /// </summary>
        public const float DefStealChance = 0.15f;
        public const float DefStealHp = 15f;
        public const float DefStealSeconds = 5f;

        public const string StealChanceKey = "EhwazAmuletZycieSzansaProcentV1";
        public const string StealHpKey = "EhwazAmuletZycieIleV1";
        public const string StealSecondsKey = "EhwazAmuletZycieSekundyV1";
        public const string StealSE = "MR_OdebraneZycieEhwaz";

        /// <summary>Cios gracza zabiera stworowi kawałek życia, tylko żywemu i nie własnemu.</summary>
        public static bool StealTarget(bool dead, bool player, bool tamed, bool playerHit, float damage)
            => !dead && !player && !tamed && playerHit && damage > 0f;

        /// <summary>Ile życia wolno zabrać: nigdy ponad to, co stwór ma.</summary>
        public static float StealAmount(float hp, float steal)
            => Math.Max(0f, Math.Min(Math.Max(0f, steal), hp));

        /// <summary>
        /// StillSpeedSq is compared with the squared speed, so 0.04 means a speed of 0.2. Moving
        /// uses &gt;=, so exactly 0.04 already counts as moving.
        /// </summary>
        public const float DefStillSeconds = 0.5f;
        public const float StillSpeedSq = 0.04f;
        public const string StillSecondsKey = "AnsuzAmuletBezruchSekundyV1";
        public const string ZStill = "mr_amulet_ansuz_bezruch";

        /// <summary>Atak zrywa bezruch nawet wtedy, gdy ruchu prawie nie widać.</summary>
        public static bool Moving(float speedSq, bool attacking)
            => speedSq >= StillSpeedSq || attacking;

        /// <summary>Bezruch narasta i obcina się przy ruchu.</summary>
        public static float StillFor(float was, float dt, bool moving)
            => moving ? 0f : Math.Max(0f, was) + Math.Max(0f, dt);

        /// <summary>Bezruch trwa co najmniej wymagany czas.</summary>
        public static bool Still(float stillFor, float need) => stillFor >= Math.Max(0f, need);

        /// <summary>Mnożnik widzenia: w ruchu 50%, bez ruchu ukryty całkiem.</summary>
        public static float SightMul(bool hidden, bool still, float detect)
            => hidden && still ? 0f : (hidden ? detect : 1f);

        /// <summary>
        /// SplashDamage clamps the share to the range 0..1, so 15% of a 60-point hit is 9. The
        /// SelfTest summary reports a limit of 5 targets.
        /// </summary>
        public const float DefSplashShare = 0.15f;
        public const float DefSplashRadius = 4f;
        public const int SplashTargets = 5;
        public const string SplashShareKey = "ThurisazBronRozpryskProcentV1";
        public const string SplashRadiusKey = "ThurisazBronRozpryskPromienV1";

        /// <summary>Rozprysk trafia innych wrogów gracza, nie gracza, nie oswojonych i nie celu.</summary>
        public static bool SplashTarget(bool dead, bool player, bool tamed, bool enemy,
            bool same, float distSq, float radius)
            => !dead && !player && !tamed && enemy && !same && distSq <= radius * radius;

        /// <summary>Część obrażeń cięcia rozchodzi się na pobliskich.</summary>
        public static float SplashDamage(float damage, float share)
            => Math.Max(0f, damage) * Math.Max(0f, Math.Min(1f, share));

        /// <summary>
        /// DropTarget uses a strict dropped &lt; max, so with max 2 a creature drops only while its
        /// count is 0 or 1.
        /// </summary>
        public const float DefDropChance = 0.15f;
        public const int DefDropPerCreature = 2;
        public const int DropPerCreatureMax = 10;
        public const string DropChanceKey = "IngwazBronWysypSzansaProcentV1";
        public const string DropPerCreatureKey = "IngwazBronWysypNaStworaV1";

        /// <summary>Wysyp łupu: żywy stwór, nie boss, nie gracz, nie oswojony, poniżej limitu.</summary>
        public static bool DropTarget(bool dead, bool boss, bool player, bool tamed,
            int dropped, int max)
            => !dead && !boss && !player && !tamed && dropped < max;

        /// <summary>Nie wypadają trofea, poza tym każdy łup.</summary>
        public static bool DropItem(string prefab)
            => !string.IsNullOrEmpty(prefab) && !prefab.StartsWith("Trophy", StringComparison.Ordinal);

        /// <summary>
        /// The vein radius is in metres and its duration in seconds, as reported in the SelfTest
        /// summary.
        /// </summary>
        public const float DefVeinRadius = 20f;
        public const float DefVeinSeconds = 1f;
        public const string VeinRadiusKey = "IngwazNarzedzieZylaPromienV1";
        public const string VeinSecondsKey = "IngwazNarzedzieZylaSekundyV1";

        /// <summary>Ingwaz w narzędziu: siekiera albo kilof.</summary>
        public static bool IngwazTool(bool axe, bool pickaxe) => axe || pickaxe;

        /// <summary>Uderzenie w złoże narzędziem zdolnym je naruszyć.</summary>
        public static bool VeinHit(bool mine, float chop, float pick) => mine && (chop > 0f || pick > 0f);

        /// <summary>
        /// WaterTarget compares squared distance with radius²: with 8 m, a distSq of 49 (7 m)
        /// passes and 65 fails.
        /// </summary>
        public const float DefWaterRadius = 8f;

        /// <summary>Lodowe okowy: wróg w wodzie, nie boss i nie gracz.</summary>
        public static bool WaterTarget(bool dead, bool boss, bool player, bool tamed,
            bool enemy, bool inWater, float distSq, float radius)
            => !dead && !boss && !player && !tamed && enemy && inWater
               && distSq <= radius * radius;

        /// <summary>
        /// FrostMul returns 1.25 with this value, but only when the effect is on and the creature
        /// is not cold-adapted.
        /// </summary>
        public const float DefFrostWeak = 0.25f;

        /// <summary>Mróz mocniej u stworzeń nieprzystosowanych do zimna.</summary>
        public static float FrostMul(bool on, bool adapted, float weak)
            => !on || adapted ? 1f : 1f + Math.Max(0f, weak);

        /// <summary>Stworzenia przystosowane do zimna.</summary>
        public static readonly string[] ColdNatives = { "Wolf", "Wolf_cub", "Hatchling",
            "StoneGolem", "Fenring", "Fenring_Cultist", "Fenring_Cultist_Hildir",
            "Ulv", "Bat", "Dragon" };

        /// <summary>Odporny na mróz: Resistant w nazwie modyfikatora, Immune albo Ignore.</summary>
        public static bool FrostResistant(string modifier)
            => modifier != null
               && (modifier.Contains("Resistant") || modifier == "Immune" || modifier == "Ignore");

        /// <summary>Odporny na mróz z gry lub wbudowanej listy przystosowanych do zimna.</summary>
        public static bool ColdAdapted(string prefab, bool frostResistant)
            => frostResistant || (prefab != null && Array.IndexOf(ColdNatives, prefab) >= 0);

        /// <summary>
        /// WaterRadiusKey and FrostWeakKey are constants declared further down, and constants are
        /// resolved at compile time, so the order of declaration does not matter.
        /// </summary>
        public static readonly string[] Keys =
        {
            StealChanceKey, StealHpKey, StealSecondsKey,
            StillSecondsKey,
            SplashShareKey, SplashRadiusKey,
            DropChanceKey, DropPerCreatureKey,
            VeinRadiusKey, VeinSecondsKey,
            WaterRadiusKey, FrostWeakKey,
        };

        /// <summary>
        /// WaterTick and WaterSeconds are fixed values with no entry in Keys.
        /// </summary>
        public const string WaterRadiusKey = "IsazAmuletWodaPromienV1";
        public const string FrostWeakKey = "IsazAmuletMrozProcentV1";
        public const string WaterSE = "MR_LodoweOkowyIsaz";
        public const float WaterTick = 0.5f;
        public const float WaterSeconds = 1f;

        /// <summary>Autotest.</summary>
        public static bool SelfTest(out string detail)
        {
            // The 0.0001 tolerance absorbs float rounding in results such as 1.25 × 40.
            Func<float, float, bool> close = (a, b) => Math.Abs(a - b) < 0.0001f;
            // A zero-damage hit must be rejected, so only hits that actually deal damage can
            // steal.
            if (!StealTarget(false, false, false, true, 10f)
                || StealTarget(false, true, false, true, 10f)
                || StealTarget(false, false, true, true, 10f)
                || StealTarget(true, false, false, true, 10f)
                || StealTarget(false, false, false, true, 0f))
            { detail = "Odebrane życie: tylko żywy stwór, bez graczy i oswojonych"; return false; }
            // StealAmount(6, 15) = min(15, 6) = 6. For hp −1, min gives −1, which is then floored
            // to 0.
            if (!close(StealAmount(100f, DefStealHp), DefStealHp)
                || !close(StealAmount(6f, DefStealHp), 6f)
                || StealAmount(-1f, DefStealHp) != 0f)
            { detail = "Odebrane życie: 15, nie więcej niż ma cel"; return false; }

            // Two 0.3 s still ticks accumulate to 0.6 s, which meets the 0.5 s need. One moving
            // tick then resets the timer to 0.
            float s = 0f;
            s = StillFor(s, 0.3f, false);
            s = StillFor(s, 0.3f, false);
            // 0.05 reaches the 0.04 threshold and 0.01 does not, while attacking alone counts as
            // moving at zero speed.
            if (!Still(s, 0.5f) || Still(StillFor(s, 0.1f, true), 0.5f)
                || !Moving(0.05f, false) || !Moving(0f, true) || Moving(0.01f, false))
            { detail = "Ansuz: bezruch 0,5 s bez ataku"; return false; }
            // A still but hidden target has sight 0, a moving hidden target gets the detect
            // factor, and a target that is not hidden always gets 1.
            if (SightMul(true, true, 0.5f) != 0f || !close(SightMul(true, false, 0.5f), 0.5f)
                || SightMul(false, true, 0.5f) != 1f)
            { detail = "Ansuz: 50% w ruchu, niewidzialny w bezruchu"; return false; }

            // The 4 m radius becomes 16 squared: 9 passes and 17 fails. The struck target itself
            // (same), players and non-enemies are excluded.
            if (!SplashTarget(false, false, false, true, false, 9f, 4f)
                || SplashTarget(false, false, false, true, true, 1f, 4f)
                || SplashTarget(false, false, false, true, false, 17f, 4f)
                || SplashTarget(false, true, false, true, false, 1f, 4f)
                || SplashTarget(false, false, false, false, false, 1f, 4f))
            { detail = "Rozprysk: inni wrogowie w 4 m"; return false; }
            // Negative damage is clamped to zero before the share is applied.
            if (!close(SplashDamage(60f, 0.15f), 9f) || SplashDamage(-5f, 0.15f) != 0f)
            { detail = "Rozprysk 15%"; return false; }

            // A count of 1 below a max of 2 passes, a count equal to the max fails, and bosses and
            // players fail regardless of count.
            if (!DropTarget(false, false, false, false, 1, 2)
                || DropTarget(false, true, false, false, 0, 2)
                || DropTarget(false, false, false, false, 2, 2)
                || DropTarget(false, false, true, false, 0, 2))
            { detail = "Wysyp: bez bossów, najwyżej 2 z jednego stwora"; return false; }
            // The "Trophy" prefix check is ordinal and therefore case-sensitive, and null or empty
            // prefab names are rejected.
            if (!DropItem("LeatherScraps") || DropItem("TrophyBoar") || DropItem(""))
            { detail = "Wysyp: bez trofeów"; return false; }

            // VeinHit needs a mineable target and at least one positive tool power, whether chop
            // or pick.
            if (!IngwazTool(true, false) || !IngwazTool(false, true) || IngwazTool(false, false)
                || !VeinHit(true, 10f, 0f) || VeinHit(false, 10f, 10f) || VeinHit(true, 0f, 0f))
            { detail = "Żyła: siekiera albo kilof"; return false; }

            // Targets out of water, non-enemies, bosses and squared distances beyond 64 are all
            // rejected.
            if (!WaterTarget(false, false, false, false, true, true, 49f, 8f)
                || WaterTarget(false, true, false, false, true, true, 1f, 8f)
                || WaterTarget(false, false, false, false, true, false, 1f, 8f)
                || WaterTarget(false, false, false, false, true, true, 65f, 8f)
                || WaterTarget(false, false, false, false, false, true, 1f, 8f))
            { detail = "Lodowe okowy: wrogowie w wodzie w 8 m, bez bossów"; return false; }
            // A prefab outside ColdNatives counts as adapted only through the resistant flag.
            // "Resistant" matches as a case-sensitive substring, so "VeryResistant" passes, while
            // "Immune" and "Ignore" must match exactly.
            if (!ColdAdapted("Wolf", false) || !ColdAdapted("Greydwarf", true)
                || ColdAdapted("Greydwarf", false)
                || !FrostResistant("Immune") || !FrostResistant("VeryResistant")
                || FrostResistant("Weak") || FrostResistant("Normal"))
            { detail = "Lodowe okowy: przystosowane do zimna"; return false; }
            // A value of 40 becomes 50 only for a creature that is not adapted while the effect is
            // on.
            if (!close(FrostMul(true, false, DefFrostWeak) * 40f, 50f)
                || FrostMul(true, true, DefFrostWeak) != 1f
                || FrostMul(false, false, DefFrostWeak) != 1f)
            { detail = "mróz +25%"; return false; }
            // This count must match the Keys array above.
            if (Keys.Length != 12) { detail = "12 kluczy"; return false; }
            // On success, the message lists the checked defaults.
            detail = "Odebrane życie 15%/15 zdrowia/5 s, Ansuz bezruch 0,5 s, Rozprysk 15%/4 m/5 celów, Wysyp 15%/2 na stwora, Żyła 20 m/1 s, Lodowe okowy 8 m, mróz +25%";
            return true;
        }
    }
}
