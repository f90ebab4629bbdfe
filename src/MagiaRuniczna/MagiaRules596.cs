/*
 * Holds default values, config key names and side-effect-free predicates and formulas for the
 * confuse, dominate, wild-call, provoke, bat, wary, pet and summon-lifetime effects. It keeps no
 * game state. Callers pass flags and numbers read from creatures and config, and each method
 * returns a yes/no decision or a scaled value, clamping negative inputs to zero wherever it uses
 * Math.Max. SelfTest runs the predicates against fixed cases and returns false with a detail
 * message at the first mismatch. It also checks that Keys holds the expected number of config key
 * names.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// .596 Magia: Zamęt, Dominacja, Zew dziczy, Nietoperze Algiz, Ostrożność,
    /// Chowańce Algiz, Hagalaz przywołanie. Pure-логика + klucze i SelfTest.
    /// </summary>
    internal static class MagiaRules596
    {
        /// <summary>
        /// Chances are fractions, so 0.2 appears as 20% in the SelfTest summary, and durations and
        /// cooldowns are in seconds.
        /// </summary>
        public const float DefConfuseChance = 0.2f;
        public const float DefConfuseSeconds = 5f;
        public const float DefConfuseCooldown = 20f;
        /// <summary>
        /// SelfTest also uses ConfuseAllyRange as the lower bound for the dominate flee distance,
        /// so raising it above FleeMetres(4, 4) = 16 makes SelfTest fail.
        /// </summary>
        public const float ConfuseAllyRange = 12f;

        /// <summary>
        /// Every key string in this class is also listed in Keys, and SelfTest checks that array's
        /// length.
        /// </summary>
        public const string ConfuseChanceKey = "EhwazBronZametSzansaProcentV1";
        public const string ConfuseSecondsKey = "EhwazBronZametSekundyV1";
        public const string ConfuseCooldownKey = "EhwazBronZametOdnowienieSekundyV1";

        /// <summary>Внутренний бой: не боссы, не игроки, не свои, не призраки, не Двергеры.</summary>
        public static bool ConfuseOk(bool dead, bool player, bool tamed, bool boss,
            bool summon, bool dverger)
            => !dead && !player && !tamed && !boss && !summon && !dverger;

        /// <summary>Союзник по бою: та же фракция или та же группа без игровой вражды.</summary>
        public static bool Ally(bool sameFaction, bool sameGroup, bool gameEnemy)
            => (sameFaction || sameGroup) && !gameEnemy;

        /// <summary>
        /// The SelfTest summary reports these defaults as 15%, 8 m, 4 s and 30 s.
        /// </summary>
        public const float DefDominateChance = 0.15f;
        public const float DefDominateSeconds = 4f;
        public const float DefDominateRadius = 8f;
        public const float DefDominateCooldown = 30f;

        public const string DominateChanceKey = "EhwazZbrojaDominacjaSzansaProcentV1";
        public const string DominateSecondsKey = "EhwazZbrojaDominacjaUcieczkaSekundyV1";
        public const string DominateRadiusKey = "EhwazZbrojaDominacjaPromienV1";
        public const string DominateCooldownKey = "EhwazZbrojaDominacjaOdnowienieSekundyV1";

        /// <summary>Odpychanie dotyczy każdej odpychalnej istoty, która nie jest bossem.</summary>
        public static bool DominateTarget(bool repelable, bool boss) => repelable && !boss;

        /// <summary>Dystans ucieczki, kilkanaście metrów jak w opisie.</summary>
        public static float FleeMetres(float seconds, float speed)
            => Math.Max(0f, seconds) * Math.Max(0f, speed);

        /// <summary>
        /// The wild-call radius is the only one of these four values not written in seconds or as a
        /// fraction.
        /// </summary>
        public const float DefWildChance = 0.2f;
        public const float DefWildSeconds = 15f;
        public const float DefWildRadius = 25f;
        public const float DefWildCooldown = 15f;
        public const string WildChanceKey = "WunjoBronZewSzansaProcentV1";
        public const string WildSecondsKey = "WunjoBronZewSekundyV1";
        public const string WildRadiusKey = "WunjoBronZewPromienV1";
        public const string WildCooldownKey = "WunjoBronZewOdnowienieSekundyV1";

        /// <summary>Dzikie zwierzę z AI walki, nie oswojone, nie boss, nie przywołaniec, żywe.</summary>
        public static bool WildAnimal(bool fightingAi, bool animalFaction, bool tamed,
            bool boss, bool summon, bool dead)
            => fightingAi && animalFaction && !tamed && !boss && !summon && !dead;

        // Z-klucze zostawiają ślad na Charakterze.
        public const string ZProvTarget = "mr_prowokacja_cel";
        public const string ZProvUntil = "mr_prowokacja_do";
        public const float ProvokeScan = 0.5f;
        public const float ProvokeForce = 0.25f;

        /// <summary>Gra uznaje cel za wroga albo para nie-graczy prowokuje się w którąkolwiek stronę.</summary>
        public static bool ProvokedEnemy(bool gameEnemy, bool aPlayer, bool bPlayer,
            bool aProvokesB, bool bProvokesA)
            => gameEnemy || (!aPlayer && !bPlayer && (aProvokesB || bProvokesA));

        /// <summary>Okno działa, dopóki nie minie chwila until.</summary>
        public static bool Active(double until, double now) => until > now;

        /// <summary>Gotowe, gdy minęło odnowienie.</summary>
        public static bool Ready(float readyAt, float now) => now >= readyAt;

        /// <summary>
        /// The bat count is an integer, and BatCountMax does not enter BatRoom, so BatRoom's own
        /// limit argument is what bounds the number actually added.
        /// </summary>
        public const float DefBatChance = 0.2f;
        public const float DefBatSeconds = 20f;
        public const float DefBatCooldown = 60f;
        public const int DefBatCount = 3;
        public const int BatCountMax = 6;
        public const string BatChanceKey = "AlgizAmuletNietoperzeSzansaProcentV1";
        public const string BatCountKey = "AlgizAmuletNietoperzeLiczbaV1";
        public const string BatSecondsKey = "AlgizAmuletNietoperzeSekundyV1";
        public const string BatCooldownKey = "AlgizAmuletNietoperzeOdnowienieSekundyV1";

        /// <summary>Nietoperze dosypują do limitu przywołań Algiz, ani ponad niego.</summary>
        public static int BatRoom(int want, int limit, int have)
            => Math.Max(0, Math.Min(Math.Max(0, want), limit - Math.Max(0, have)));

        /// <summary>
        /// WaryTime subtracts the pause from the elapsed time, so with the 2 s default a creature 3
        /// s after its attack reads as 1 s.
        /// </summary>
        public const float DefWarySeconds = 8f;
        public const float DefWaryPause = 2f;
        public const float WaryRefresh = 4f;
        public const string WarySecondsKey = "AlgizBronOstroznoscSekundyV1";
        public const string WaryPauseKey = "AlgizBronOstroznoscPrzerwaSekundyV1";
        public const string WarySE = "MR_OstroznoscAlgiz";

        /// <summary>Czas od ataku, przy ostrożności pomniejszony o przerwę.</summary>
        public static float WaryTime(float sinceAttack, bool wary, float pause)
            => wary ? sinceAttack - Math.Max(0f, pause) : sinceAttack;

        /// <summary>
        /// A bonus of 0.25 makes PetMul return 1.25, which turns 40 into 50 as checked in SelfTest.
        /// </summary>
        public const float DefPetBonus = 0.25f;
        public const string PetBonusKey = "AlgizZbrojaChowanceProcentV1";
        public const string ZPets = "mr_algiz_chowance_do";
        public const string ZPetsBonus = "mr_algiz_chowance_premia";

        /// <summary>Mnożnik siły chowańców przy aktywnym posilaniu Algiz.</summary>
        public static float PetMul(bool on, float bonus) => on ? 1f + Math.Max(0f, bonus) : 1f;

        /// <summary>
        /// With a share of 0.2, SummonLife turns 300 s into 360 s, while a zero or negative
        /// duration is returned unchanged.
        /// </summary>
        public const float DefSummonLonger = 0.2f;
        public const string SummonLongerKey = "HagalazAmuletPrzywolanieProcentV1";

        /// <summary>Dłuższe życie przywołań: przy Hagalaz do czasu doliczany procent.</summary>
        public static float SummonLife(float seconds, bool on, float share)
            => on && seconds > 0f ? seconds * (1f + Math.Max(0f, share)) : seconds;

        /// <summary>Autotest.</summary>
        public static bool SelfTest(out string detail)
        {
            // Float results such as 1.25 × 40 are compared with a 0.0001 tolerance instead of
            // exact equality.
            Func<float, float, bool> close = (a, b) => Math.Abs(a - b) < 0.0001f;
            // One all-false case must pass, and each of the six flags set on its own must reject
            // the target.
            if (!ConfuseOk(false, false, false, false, false, false)
                || ConfuseOk(false, false, false, true, false, false)
                || ConfuseOk(false, true, false, false, false, false)
                || ConfuseOk(false, false, true, false, false, false)
                || ConfuseOk(false, false, false, false, true, false)
                || ConfuseOk(false, false, false, false, false, true)
                || ConfuseOk(true, false, false, false, false, false))
            { detail = "Zamęt: bez bossów, graczy, oswojonych, przywołańców i Dvergrów"; return false; }
            // A game-level enemy flag overrides shared faction, and having neither a shared
            // faction nor a shared group is never an ally.
            if (!Ally(true, false, false) || !Ally(false, true, false)
                || Ally(true, false, true) || Ally(false, false, false))
            { detail = "Zamęt: sojusznik = ta sama frakcja / grupa"; return false; }
            // Provocation in either direction counts only when neither side is a player, yet
            // gameEnemy alone makes even two players enemies.
            if (!ProvokedEnemy(false, false, false, true, false)
                || !ProvokedEnemy(false, false, false, false, true)
                || ProvokedEnemy(false, true, false, true, false)
                || ProvokedEnemy(false, false, true, false, true)
                || ProvokedEnemy(false, false, false, false, false)
                || !ProvokedEnemy(true, true, true, false, false))
            { detail = "prowokacja: para w obie strony, nigdy gracz"; return false; }
            // Active is strict, so a window ends exactly at until. Ready is inclusive, so it turns
            // true exactly at readyAt.
            if (!Active(10.0, 9.9) || Active(10.0, 10.0) || !Ready(20f, 20f) || Ready(20f, 19.9f)) { detail = "czas"; return false; }
            // Only a repelable creature that is not a boss can be dominated, so non-repelable
            // creatures fail even when they are not bosses.
            if (!DominateTarget(true, false) || DominateTarget(true, true) || DominateTarget(false, false))
            { detail = "Dominacja: bez bossów"; return false; }
            // FleeMetres clamps both factors at zero and multiplies them: 4 s at speed 4 gives 16
            // m, which must fall between 12 and 19.
            float d = FleeMetres(4f, 4f);
            if (d < ConfuseAllyRange || d > 19f) { detail = "Dominacja: kilkanaście metrów (" + d + ")"; return false; }
            // The cases cover missing combat AI, a non-animal faction, tamed and boss. Each must
            // be rejected.
            if (!WildAnimal(true, true, false, false, false, false)
                || WildAnimal(false, true, false, false, false, false)
                || WildAnimal(true, false, false, false, false, false)
                || WildAnimal(true, true, true, false, false, false)
                || WildAnimal(true, true, false, true, false, false))
            { detail = "Zew dziczy: dzikie zwierzę z AI walki"; return false; }
            // BatRoom returns min(want, limit − have), floored at 0. With want 3 and limit 5, have
            // 4 gives 1. Have 9 gives min(3, −4) = −4, which becomes 0. A negative want also gives
            // 0.
            if (BatRoom(3, 5, 0) != 3 || BatRoom(3, 5, 4) != 1 || BatRoom(3, 5, 5) != 0
                || BatRoom(3, 5, 9) != 0 || BatRoom(-1, 5, 0) != 0)
            { detail = "Nietoperze: limit przywołań Algiz"; return false; }
            // With wary off, the pause is ignored and 3 s stays 3 s.
            if (!close(WaryTime(3f, true, 2f), 1f) || !close(WaryTime(3f, false, 2f), 3f))
            { detail = "Ostrożność +2 s przerwy"; return false; }
            // A negative bonus is clamped to zero, so PetMul(true, −1) is exactly 1.
            if (!close(PetMul(true, 0.25f) * 40f, 50f) || PetMul(false, 0.25f) != 1f || PetMul(true, -1f) != 1f)
            { detail = "Siła chowańców +25%"; return false; }
            // The zero-duration case shows the bonus never turns 0 into a positive lifetime.
            if (!close(SummonLife(300f, true, 0.2f), 360f) || SummonLife(300f, false, 0.2f) != 300f
                || SummonLife(0f, true, 0.2f) != 0f)
            { detail = "Długie wezwanie +20%"; return false; }
            // This count must be updated together with Keys whenever a config key is added or
            // removed.
            if (Keys.Length != 19) { detail = "19 kluczy"; return false; }
            // The summary lists the default values so a passing run shows which numbers were
            // checked.
            detail = "Zamęt 20%/5 s/raz na 20 s, Dominacja 15%/8 m/4 s/30 s, Zew dziczy 20%/25 m/15 s, Nietoperze 20%/3/20 s/60 s (limit Algiz), Ostrożność 8 s/+2 s, chowańce +25%, Hagalaz +20% czasu";
            return true;
        }

        /// <summary>
        /// Because it is static readonly, this array is filled during type initialisation, before
        /// SelfTest can read it, even though it is declared below SelfTest.
        /// </summary>
        public static readonly string[] Keys =
        {
            ConfuseChanceKey, ConfuseSecondsKey, ConfuseCooldownKey,
            DominateChanceKey, DominateSecondsKey, DominateRadiusKey, DominateCooldownKey,
            WildChanceKey, WildSecondsKey, WildRadiusKey, WildCooldownKey,
            BatChanceKey, BatCountKey, BatSecondsKey, BatCooldownKey,
            WarySecondsKey, WaryPauseKey, PetBonusKey, SummonLongerKey,
        };
    }
}
