/*
 * Gathers the small enums and plain structs shared across the rune modules. Enums without explicit
 * values number their members from zero in declaration order, so inserting or reordering a member
 * shifts the value of every member after it. The structs are value types, so assigning one copies
 * all its fields.
 */
namespace MagiaRuniczna
{
    /// <summary>Stan rejestru: w przepływie / odlicza łaskę / rozpada.</summary>
    internal enum BurdenPhase { Ok, Grace, Decay }

    internal enum EnergyUse { Cast, Charge, Channel, Pour, Station, Bindrune, Reserve }

    internal struct Ess937Entry
    {
        public long Pid;
        public int N;
    }

    internal enum FlowPayPhase { Idle, Started, Charging, Done, Aborted, Free }

    /// <summary>
    /// Byte-backed and public, so its values fit in 0–255 and it can appear in public signatures.
    /// </summary>
    public enum GlyphKind : byte { None, Triangle, Circle, Square, Pentagram }

    /// <summary>Tryb wpisu obciążenia wobec rozpadu.</summary>
    internal enum GraceMode { None, Decay }

    internal enum GrantKind { Shelter, GeboHit, Other }

    internal enum LightKind { Old, Light, Charged }

    internal enum MagiaBeltClass { Stale, Sytuacyjne, Bojowe }

    internal enum MagiaBeltCostKind { PerMin, PerProc }

    internal enum MagiaBeltFilter
    {
        None,
        UndeadTarget,
        ShadowFoes,
        WetTarget,
        Fire,
        Frost,
        Poison,
        Physical,
        UndeadNear,
        LowHp
    }

    internal enum MagiaBeltHook
    {
        None,
        MaxHp,
        MaxStamina,
        Carry,
        Speed,
        HpRegen,
        Resist,
        DamagePct,
        FallDamage,
        Active
    }

    /// <summary>
    /// Copying this struct copies the Mesh reference, not the mesh, so every copy shares one mesh.
    /// </summary>
    internal struct MagiaEngineer411Chunk
    {
        internal string Name;
        internal string Slot;
        internal UnityEngine.Mesh Mesh;
    }

    /// <summary>
    /// IngPrefabs and IngCounts are separate arrays, and nothing here keeps their lengths equal, so
    /// code that pairs them by index has to check both.
    /// </summary>
    internal struct MagiaKociolek944Recipe
    {
        public int Id;
        public string Prefab;
        public string BasePrefab;
        public string NamePl;
        public string NameEn;
        public bool Runic;
        public float BrewSec;
        public float EffectSec;
        public int Essence;
        public string[] IngPrefabs;
        public int[] IngCounts;
        public int OutCount;
        public int MinLevel;
        public string DescPl;
        public string DescEn;
    }

    /// <summary>
    /// Byte-backed like GlyphKind; Light is 0 and each later rune takes the next value, up to 23
    /// for Pertho.
    /// </summary>
    public enum MagiaRuneId : byte
    {
        Light,
        Wunjo,
        Dance,
        Shelter,
        Berkano,
        Isaz,
        Jeran,
        Eihwaz,
        Kenaz,
        Raidho,
        Fehu,
        Tiwaz,
        Ansuz,
        Algiz,
        Mannaz,
        Uruz,
        Thurisaz,
        Naudiz,
        Laguz,
        Ingwaz,
        Dagaz,
        Gebo,
        Ehwaz,
        Pertho
    }

    internal struct Near938
    {
        public long Pid;
        public float DistSq;
    }

    /// <summary>
    /// Starts at 1, so the default value 0 of a fresh field or variable names no member; Climb is
    /// 28.
    /// </summary>
    internal enum OdynKind
    {
        Offer = 1,
        Kill,
        KillStar,
        KillSkill,
        KillDamage,
        Touch,
        Sail,
        LongShot,
        FallDeath,
        Burden,
        KillWeapon,
        KillNaked,
        MultiKill,
        KillOnBoat,
        BirdShot,
        EatDistinct,
        FireSurvive,
        KillAirborne,
        Parry,
        Backstab,
        KillSameWeapon,
        CarryUnport,
        NightOut,
        KillStorm,
        TombRecover,
        LowHp,
        Swim,
        Climb
    }

    internal struct Pay939
    {
        public long Id;
        public long Pass;
        public long Pid;
        public long Sess;
        public int N;
        public bool Own;
        public double At;
    }

    internal enum RefundKind { Cancel, Raidho, Pertho, Pillar, Altar, Gebo, Station, Bindrune }

    internal enum SummonAdopt { Ignored, Added, Held, Condemned }
}
