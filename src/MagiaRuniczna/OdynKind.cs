/*
 * Enum with explicit values starting at one, so the default zero value matches no named member and
 * an unset field can be told apart from any real kind; named values run contiguously from 1 to 28.
 */
namespace MagiaRuniczna
{
    internal enum OdynKind
    {
        Offer = 1,
        Kill = 2,
        KillStar = 3,
        KillSkill = 4,
        KillDamage = 5,
        Touch = 6,
        Sail = 7,
        LongShot = 8,
        FallDeath = 9,
        Burden = 10,
        KillWeapon = 11,
        KillNaked = 12,
        MultiKill = 13,
        KillOnBoat = 14,
        BirdShot = 15,
        EatDistinct = 16,
        FireSurvive = 17,
        KillAirborne = 18,
        Parry = 19,
        Backstab = 20,
        KillSameWeapon = 21,
        CarryUnport = 22,
        NightOut = 23,
        KillStorm = 24,
        TombRecover = 25,
        LowHp = 26,
        Swim = 27,
        Climb = 28,
    }
}
