/*
 * Holds the rule data and pure helper logic for runic ward stones. A readonly table of rune
 * entries (Gun), keyed by an integer rune id and read through Find, drives everything else.
 * Stateless functions decide who a stone targets (Classify, Shoots, Friendly), when it may fire
 * (CanFire, heat and cooldown), how much charge it holds and costs to engrave, what support runes
 * drain, and the Polish UI text shown for a rune. Callers pass in all live state (heat, stored
 * charge, clock times, counts) and keep it themselves. SelfTest checks the table and helpers and
 * also runs other rule classes' self-tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>
    /// Every member is static, and the Guns array is the only shared data. Because DescOf and
    /// GlyphChar switch over the rune constants, any two ids sharing a value would be duplicate
    /// case labels and fail to compile, so the ids are distinct.
    /// </summary>
    internal static class MagiaWardGunRules
    {
        /// <summary>
        /// One row per rune. Combat rows fill the damage, cooldown, heat and projectile fields.
        /// Support rows set only Support, Upkeep and Range, so their Prefab, Fx and Status stay
        /// null and their Cost, Heat and Count stay zero.
        /// </summary>
        internal sealed class Gun
        {
            /// <summary>
            /// Matched by Find with a linear scan that returns the first hit, so each id appears in
            /// Guns once.
            /// </summary>
            internal int Rune;
            internal string Name;
            /// <summary>
            /// Empty for Naudiz, Uruz and Ansuz, which IsSpecialCombat routes away from projectile
            /// firing; null on support rows.
            /// </summary>
            internal string Prefab;
            internal string Fx;
            /// <summary>
            /// Damage amounts by type. Sowilo leaves all five at zero, and SelfTest checks that
            /// their sum is zero.
            /// </summary>
            internal float Fire, Frost, Blunt, Pierce, Poison;
            /// <summary>
            /// Thurisaz sets 3 and Hagalaz 5; SelfTest checks both counts.
            /// </summary>
            internal int Count;
            internal float Spread;
            /// <summary>
            /// Seconds, matching the "co N s" figures written in DescOf, e.g. Kenaz 3 and Hagalaz
            /// 8.
            /// </summary>
            internal float Cooldown;
            /// <summary>
            /// Clipped to the stone's radius by Range(); support rows use 15 m, except Fehu at 50 m
            /// and Mannaz at 80 m.
            /// </summary>
            internal float Range;
            /// <summary>
            /// CanFire requires the stored charge to be at least this value.
            /// </summary>
            internal float Cost;
            /// <summary>
            /// Added per shot and compared against HeatMax by Overheats; Hagalaz adds the most
            /// (35).
            /// </summary>
            internal float Heat;
            internal float Speed;
            internal float Splash;
            internal float Push;
            /// <summary>
            /// Only Hagalaz sets this (8); SelfTest checks it.
            /// </summary>
            internal float DropHeight;
            /// <summary>
            /// Tag strings; "naudiz", "uruz_push" and the Ansuz tag are what IsSpecialCombat tests
            /// for.
            /// </summary>
            internal string Status;
            internal bool Support;      // runa wsparcia (bez strzału)
            /// <summary>
            /// SupportDrain multiplies this by a player count (or, for Berkano, a wounded count).
            /// </summary>
            internal float Upkeep;      // Y/s z ładunku
        }

        /// <summary>
        /// SelfTest requires exactly four entries and that "Rested" is not among them.
        /// </summary>
        internal static readonly string[] DagazStatuses =
            { "Poison", "Burning", "Frost", "Wet" };

        // Wyrycie = 0,6 s, kolejny etap co 1 s, najwyżej 3 (do 400 Y).
        // Koszt etapu = 10 Y za etap (etap 3 → 30 Y).
        internal const float PourChunkMax625 = 2.5f;

        /// <summary>
        /// Rune ids. Further ids (Fehu0 … Pertho) are declared lower down; as constants they are
        /// usable in Guns regardless of their position.
        /// </summary>
        internal const int Kenaz = 8;
        internal const int Isaz = 5;
        internal const int Thurisaz = 16;
        internal const int Sowilo = 0;
        internal const int Hagalaz = 2;
        internal const int Laguz = 18;
        internal const int Tiwaz = 11;
        internal const int Eihwaz = 7;
        internal const int Berkano = 4;
        internal const int Algiz = 13;
        internal const int Wunjo = 1;
        internal const int Dagaz = 20;
        internal const int Naudiz = 17;
        internal const int Uruz = 15;
        internal const string Title = "Moc Strażnika";
        /// <summary>
        /// UnderLimit compares a player's other powered stones against this.
        /// </summary>
        internal const int MaxPerPlayer = 5;
        /// <summary>
        /// Overheats is true at or above this value; Cool subtracts CoolPerSec × dt. For example,
        /// heat 100 after 1 s becomes 92.
        /// </summary>
        internal const float HeatMax = 100f;
        internal const float CoolPerSec = 8f;

        internal const float OverheatSec = 6f;

        /// <summary>
        /// 24 rows: 10 combat (including Naudiz, Uruz and Ansuz) and 14 support. SelfTest asserts
        /// these counts, so adding or removing a rune means updating it, ListLine and DescOf
        /// together.
        /// </summary>
        internal static readonly Gun[] Guns =
        {
            new Gun{Rune=Kenaz,Name="Kenaz",Prefab="staff_fireball_projectile",Fx="sfx_staff_fireball_launch",
                Fire=20,Blunt=10,Count=1,Cooldown=3,Range=25,Cost=3,Heat=25,Speed=25,Splash=2.5f},
            new Gun{Rune=Isaz,Name="Isaz",Prefab="staff_iceshard_projectile",Fx="sfx_frost_cast",
                Frost=12,Pierce=8,Count=1,Cooldown=2,Range=30,Cost=2,Heat=15,Speed=35,Status="isaz"},
            new Gun{Rune=Thurisaz,Name="Thurisaz",Prefab="Turret_projectile",Fx="sfx_turret_fire",
                Pierce=10,Count=3,Spread=0.35f,Cooldown=4,Range=20,Cost=3,Heat=20,Speed=40},
            new Gun{Rune=Sowilo,Name="Sowilo",Prefab="staff_lightning_projectile",Fx="fx_guardstone_activate",
                Count=1,Cooldown=6,Range=20,Cost=2,Heat=15,Speed=40,Status="blind"},
            new Gun{Rune=Hagalaz,Name="Hagalaz",Prefab="frysling_snowball_projectile",Fx="sfx_frost_cast",
                Blunt=6,Frost=6,Count=5,Spread=1.5f,Cooldown=8,Range=24,Cost=5,Heat=35,
                Speed=15,DropHeight=8},
            new Gun{Rune=Laguz,Name="Laguz",Prefab="DvergerStaffIce_projectile",Fx="sfx_frost_cast",
                Frost=8,Count=1,Cooldown=4,Range=12,Cost=2,Heat=15,Speed=30,Push=100},
            new Gun{Rune=Tiwaz,Name="Tiwaz",Prefab="blobtar_projectile_tarball",Fx="sfx_tar_hit",
                Poison=5,Count=1,Cooldown=5,Range=22,Cost=2,Heat=15,Speed=20,Status="tar"},
            // 617: Naudiz / Uruz – nie strzelają: specjalne zachowania.
            new Gun{Rune=Naudiz,Name="Naudiz",Prefab="",Fx="fx_guardstone_activate",
                Count=1,Cooldown=3,Range=20,Cost=2,Heat=15,Speed=1,Status="naudiz"},
            new Gun{Rune=Uruz,Name="Uruz",Prefab="",Fx="fx_guardstone_activate",
                Count=1,Cooldown=5,Range=5,Cost=2,Heat=15,Speed=1,Push=100,Status="uruz_push"},
            // 737: runy wsparcia: zasięg i pobór.
            new Gun{Rune=Eihwaz,Name="Eihwaz",Support=true,Upkeep=0.05f,Range=15f},
            new Gun{Rune=Berkano,Name="Berkano",Support=true,Upkeep=0.1f,Range=15f},
            new Gun{Rune=Algiz,Name="Algiz",Support=true,Upkeep=0.05f,Range=15f},
            new Gun{Rune=Wunjo,Name="Wunjo",Support=true,Upkeep=0.05f,Range=15f},
            new Gun{Rune=Dagaz,Name="Dagaz",Support=true,Upkeep=0.05f,Range=15f},
            new Gun{Rune=Fehu0,Name="Fehu",Support=true,Upkeep=0.05f,Range=50f},
            new Gun{Rune=Shelter,Name="Othala",Support=true,Upkeep=0.05f,Range=15f},
            new Gun{Rune=Jeran,Name="Jeran",Support=true,Upkeep=0.08f,Range=15f},
            new Gun{Rune=Ansuz,Name="Ansuz",Prefab="",Fx="fx_guardstone_activate",Count=1,Cooldown=4f,Range=20f,Cost=2f,Heat=15f,Speed=1f,Status="ansuz_mosquito"},
            new Gun{Rune=Mannaz,Name="Mannaz",Support=true,Upkeep=0.05f,Range=80f},
            new Gun{Rune=Ingwaz,Name="Ingwaz",Support=true,Upkeep=0.05f,Range=15f},
            new Gun{Rune=Ehwaz,Name="Ehwaz",Support=true,Upkeep=0.05f,Range=15f},
            new Gun{Rune=Pertho,Name="Pertho",Support=true,Upkeep=0.05f,Range=15f},
            new Gun{Rune=Raidho,Name="Raidho",Support=true,Upkeep=0.05f,Range=15f},
            new Gun{Rune=Gebo,Name="Gebo",Support=true,Upkeep=0.05f,Range=15f},
        };

        /// <summary>
        /// Same values that ScanEvery returns as literals.
        /// </summary>
        internal const float ScanNear = 1f;
        internal const float ScanFar = 10f;
        internal const float EyeHeight = 1.4f;

        /// <summary>
        /// Hold time in seconds that separates a short press (toggle) from a hold (pour), and the
        /// point where StageAt reaches stage 1.
        /// </summary>
        internal const float EngraveHold = 0.6f;
        internal const float StageHold = 1f;
        /// <summary>
        /// Per-stage engraving cost. EngraveCost multiplies the stage by a literal 10, so stage 3
        /// costs 30.
        /// </summary>
        internal const float StageCost = 10f;

        internal const float PourPerSec = 10f;

        /// <summary>
        /// BlindFor picks between these two by the boss flag.
        /// </summary>
        internal const float BlindSec = 4f;
        internal const float BossBlindSec = 1f;

        internal const float IdlePerSec = 0f;
        internal const float TargetWindow = 2f;

        /// <summary>
        /// Matches the 15 m Range on most support rows.
        /// </summary>
        internal const float SupportRadius = 15f;
        internal const float StaminaMax = 1.15f;
        internal const float StaminaRegen = 1.25f;
        internal const float HealPerSec = 2f;
        /// <summary>
        /// A damage multiplier of 0.85, which DescOf presents as 15% less damage taken.
        /// </summary>
        internal const float AlgizTaken = 0.85f;
        internal const float RestFaster = 1.5f;
        internal const float DagazEvery = 10f;
        internal const float NaudizSteal = 8f;
        internal const float NaudizHealRadius = 15f;
        internal const float UruzPushRange = 5f;
        internal const float UruzPushForce = 100f;
        /// <summary>
        /// UruzPushFor multiplies UruzPushForce by this against bosses: 100 × 0.25 = 25.
        /// </summary>
        internal const float UruzBossPushMul = 0.25f;
        internal const int MaxGunsPerTarget = 3;
        internal const int MaxStage = 3;

        /// <summary>
        /// Rune ids for the later support runes and Ansuz; they are distinct from the ids above.
        /// </summary>
        internal const int Fehu0 = 10;
        internal const int Shelter = 3;
        internal const int Jeran = 6;
        internal const int Raidho = 9;
        internal const int Ansuz = 12;
        internal const int Mannaz = 14;
        internal const int Ingwaz = 19;
        internal const int Gebo = 21;
        internal const int Ehwaz = 22;
        internal const int Pertho = 23;

        /// <summary>Runy wsparcia: cel to sojusznik (w PvP tylko zaufany).</summary>
        internal static bool Friendly(bool player, bool dead,
            bool pvp, bool trusted)
        {
            // The target must be a living player. In PvP it must also be trusted; with PvP off,
            // trust is ignored. Example: (player, alive, pvp, untrusted) gives false.
            return player && !dead && (!pvp || trusted);
        }

        /// <summary>Runy wsparcia: bez graczy 0 Y/s; per gracz w zasięgu,
        /// Berkano tylko gdy ktoś ranny.</summary>
        internal static float SupportDrain(Gun g, int playersInRange, int woundedInRange)
        {
            // Null and combat rows drain nothing here, so a combat rune's cost comes only from
            // per-shot Cost.
            if (g == null || !g.Support) return 0f;
            // Berkano pays only for wounded players in range. Example: 0.1 × 2 wounded = 0.2 Y/s,
            // and with 3 players but 0 wounded it pays 0. Negative counts clamp to 0.
            if (g.Rune == Berkano)
                return g.Upkeep * Math.Max(0, woundedInRange);
            // Other support runes pay per player in range. Example: Eihwaz 0.05 × 3 = 0.15 Y/s.
            return g.Upkeep * Math.Max(0, playersInRange);
        }

        /// <summary>
        /// Linear scan over Guns; returns null for an unknown id. Valid, IsSupport and BookLine all
        /// depend on this null.
        /// </summary>
        internal static Gun Find(int rune)
        {
            foreach (var g in Guns) if (g.Rune == rune) return g;
            return null;
        }

        internal static bool IsSpecialCombat(Gun g)
        {
            // Special combat runes act without a projectile. The Ansuz tag test is delegated to
            // MagiaWard736Rules.IsAnsuzMosquito.
            return g != null && (g.Status == "naudiz" || g.Status == "uruz_push" || MagiaWard736Rules.IsAnsuzMosquito(g.Status));
        }

        internal static bool NeedsProjectile(Gun g)
        {
            // True only for combat rows whose Status is not one of the special tags.
            return g != null && !g.Support && !IsSpecialCombat(g);
        }

        /// <summary>737/565: najciężej ranny sojusznik.</summary>
        internal static int PickMostWounded(float[] hp, float[] max)
        {
            // Null arrays, empty arrays or mismatched lengths give -1, the same result as "nobody
            // is wounded".
            if (hp == null || max == null || hp.Length == 0 || hp.Length != max.Length)
                return -1;
            // bestFrac starts at 2, above any possible fraction of a wounded ally (always below
            // 1), so the first wounded entry always replaces it.
            int best = -1; float bestFrac = 2f;
            for (int i = 0; i < hp.Length; i++)
            {
                // Skips entries with no usable max HP and entries within 0.01 of full, so a player
                // at 99.995/100 counts as unhurt.
                if (max[i] <= 0.001f || hp[i] >= max[i] - 0.01f) continue;
                float frac = hp[i] / max[i];
                // Strict less-than keeps the earlier index on ties. Example: hp {50,10,80} over
                // max 100 gives fractions 0.5, 0.1 and 0.8, so the result is 1.
                if (frac < bestFrac) { bestFrac = frac; best = i; }
            }
            return best;
        }

        // 620: Uruz / Naudiz – serwer-autorytatywne.
        // 619: potęga wobec bossa ¼ (Uruz push); standardowo 1.0.
        internal static float UruzPushFor(bool boss)
        {
            // Gives 100 normally and 100 × 0.25 = 25 against a boss.
            return UruzPushForce * (boss ? UruzBossPushMul : 1f);
        }

        internal static bool UruzShouldPay(int hostilesInRange)
        {
            // Uruz is charged only when at least one hostile is inside its range.
            return hostilesInRange > 0;
        }

        internal static bool NaudizHealNeedsRpc(bool targetIsLocalPlayer)
        {
            // Healing another player takes an RPC; the local player is healed directly.
            return !targetIsLocalPlayer;
        }

        /// <summary>761: leczenie Naudiz = obrażenia faktycznie zadane.</summary>
        internal static float NaudizHealFromDealt(float dealtHp)
        {
            // Written as a negated comparison so that NaN, zero and negatives all yield 0. Any
            // amount above 0.01 is returned unchanged, e.g. 3.5 heals 3.5.
            if (!(dealtHp > 0.01f)) return 0f;
            return dealtHp;
        }

        internal static bool NaudizMayCharge(float dealtHp)
        {
            // Naudiz is charged only when it heals something: 0.02 charges, while 0.001 and 0 do
            // not.
            return NaudizHealFromDealt(dealtHp) > 0.01f;
        }

        /// <summary>
        /// Returns a fixed 8 whatever it is given; SelfTest still checks that value.
        /// </summary>
        internal static float NaudizHealAlwaysSteal_OLD(float dealtHpIgnored)
        {
            return 8f;
        }

        /// <summary>
        /// Constant true; SelfTest reads it alongside NaudizHealNeedsRpc.
        /// </summary>
        internal static bool UruzPushViaDamage
        {
            get { return true; }
        }

        /// <summary>
        /// Only Hostile and Boss are fired on (see Shoots); every other kind is spared.
        /// </summary>
        internal enum Kind { None, Dead, Player, Tamed, Summon, Neutral, Hostile, Boss }

        internal static Kind Classify(bool dead, bool player, bool tamed, bool summon,
            bool boss, string faction, bool alwaysHostile)
        {
            // Passes peacefulHerbivore = false, so through this overload any AnimalsVeg creature
            // classifies as Hostile.
            return Classify(dead, player, tamed, summon, boss, faction, alwaysHostile, false);
        }

        internal static Kind Classify(bool dead, bool player, bool tamed, bool summon,
            bool boss, string faction, bool alwaysHostile, bool peacefulHerbivore)
        {
            // The checks run in order and the first match wins. Dead, player, tamed and summon
            // therefore override boss and faction. For example, a tamed AnimalsVeg creature is
            // Tamed, and a tamed always-hostile creature is not shot.
            if (dead) return Kind.Dead;
            if (player) return Kind.Player;
            if (tamed) return Kind.Tamed;
            if (summon) return Kind.Summon;
            // Either the boss flag or the faction string "Boss" is enough.
            if (boss || faction == "Boss") return Kind.Boss;
            if (alwaysHostile) return Kind.Hostile;
            // AnimalsVeg is hostile by default and neutral only when the caller marks it as a
            // peaceful herbivore.
            if (faction == "AnimalsVeg")
            {
                if (!peacefulHerbivore) return Kind.Hostile;
                return Kind.Neutral;
            }
            // A null faction also counts as neutral here.
            if (IsNeutralFaction(faction)) return Kind.Neutral;
            // Every faction not handled above, such as ForestMonsters or Undead, is Hostile.
            return Kind.Hostile;
        }

        internal static bool IsPeacefulHerbivorePrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            string p = prefab;
            // Case-insensitive substring match, so any prefab name containing one of these words
            // (for example, inside a longer name) counts.
            return p.IndexOf("Deer", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("Hare", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("Chicken", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("Fish", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsNeutralFaction(string f)
        {
            return f == null || f == "Dverger" || f == "Players" || f == "PlayerSpawned";
        }

        internal static bool IsNeutralAnimal(string faction, string prefab, bool peacefulHerbivore)
        {
            // Combines the faction with either the explicit flag or the prefab-name check.
            return faction == "AnimalsVeg" && (peacefulHerbivore || IsPeacefulHerbivorePrefab(prefab));
        }

        internal static bool Shoots(Kind k)
        {
            return k == Kind.Hostile || k == Kind.Boss;
        }

        /// <summary>Dostęp blokowany: włączony kamień bez Mocy.</summary>
        internal static bool BlocksAccess(bool enabled, bool hasGun)
        {
            // Only an enabled stone without a power rune blocks access.
            return enabled && !hasGun;
        }

        internal static float Capacity(int stage)
        {
            // The stage is clamped to 1..3, so 0 or negative gives 100 and 9 gives 400. Stage 3
            // jumps to 400 rather than 300: the values are 100, 200, 400.
            int s = Math.Max(1, Math.Min(3, stage));
            return s == 3 ? 400f : 100f * s;
        }

        internal static int StageAt(float held)
        {
            if (held < EngraveHold) return 0;
            // Example: holding 1.7 s gives (1.7 − 0.6) / 1 = 1.1, truncated to 1, so stage 2.
            // Exactly 0.6 s gives stage 1, and anything from 2.6 s on is capped at 3.
            return Math.Min(3, 1 + (int)((held - EngraveHold) / StageHold));
        }

        internal static float EngraveCost(int stage)
        {
            // The stage is clamped to 0..3 and multiplied by 10, so stage 3 costs 30 and stage 5
            // also costs 30.
            return 10f * Math.Max(0, Math.Min(3, stage));
        }

        internal static float Range(Gun g, float wardRadius)
        {
            if (g == null) return 0f;
            // The rune's own range, never more than the stone's radius. Example: Kenaz 25 with
            // radius 20 gives 20, with radius 32 gives 25.
            return Math.Min(g.Range, wardRadius);
        }

        // Ciepło: Kenaz +25/strzał, Hagalaz +35; stygnie 8/s; przegrzanie 6 s.
        internal static float Cool(float heat, float dt)
        {
            // A negative dt is treated as 0, so heat never rises here, and the result never drops
            // below 0.
            return Math.Max(0f, heat - CoolPerSec * Math.Max(0f, dt));
        }

        internal static bool Overheats(float heat)
        {
            // Inclusive: 100 overheats, 99 does not.
            return heat >= HeatMax;
        }

        internal static float ScanEvery(bool someoneNear)
        {
            // Scans every 1 s when someone is near, otherwise every 10 s.
            return someoneNear ? 1f : 10f;
        }

        internal static bool CanFire(Gun g, bool enabled, float zapas,
            double now, double next, double overheatUntil)
        {
            // All four gates must pass: enabled, enough charge for one shot, cooldown passed, and
            // overheat lock passed. Equal times count as passed, and an overheatUntil of 0 means
            // no lock.
            return g != null && enabled && zapas >= g.Cost
                && now >= next && now >= overheatUntil;
        }

        internal static float BlindFor(bool boss)
        {
            return boss ? BossBlindSec : BlindSec;
        }

        internal static bool UnderLimit(int ownedElsewhere)
        {
            // Strict less-than: a player with 4 powered stones may get another, one with 5 may
            // not.
            return ownedElsewhere < MaxPerPlayer;
        }

        /// <summary>
        /// OnHold only ever returns Toggle or Pour.
        /// </summary>
        internal enum Engrave { Toggle, New, Replace, Pour }

        /// <summary>617: krótkie E / przytrzymaj = wlew. Kamień bez runy:
        /// tylko włącz / wyłącz.</summary>
        internal static Engrave OnHold(float held, int curRune, int bookRune)
        {
            // A short press, or a stone with no rune (negative curRune), toggles; any longer hold
            // on an engraved stone pours charge.
            if (held < EngraveHold) return Engrave.Toggle;
            if (curRune < 0) return Engrave.Toggle;
            return Engrave.Pour;
        }

        /// <summary>621: MayPour jak slup_gui.MayPour (uprawnienie, żywy,
        /// nie w budowie i nie w menu).</summary>
        internal static bool MayPour(bool hasGun, bool permitted, bool dead,
            bool building, bool menu)
        {
            // Pouring requires the power rune and permission, a living player, and no build mode
            // or open menu.
            return hasGun && permitted && !dead && !building && !menu;
        }

        /// <summary>737/738: wlew dozwolony dla każdej zapamiętanej runy.</summary>
        internal static bool PourOkForRune(int rune)
        {
            // Pouring is allowed for any rune id present in Guns.
            return Valid(rune);
        }

        /// <summary>621/617: tekst podglądu.</summary>
        internal static string HoverMoc(Gun g, float zapas, float cap)
        {
            // A capacity at or below 0.001 is shown as 400, the stage-3 value. The formatting
            // itself is done by MagiaWardStoneRules.HoverMoc.
            return g == null ? "" : MagiaWardStoneRules.HoverMoc(g.Name, zapas, cap > 0.001f ? cap : 400f);
        }

        internal static string HoverHint
        {
            get { return "[E] włącz / wyłącz\n[E przytrzymaj] Ładuj"; }
        }

        internal static string Preview(Gun g, float zapas, float cap)
        {
            if (g == null) return "";
            var ci = CultureInfo.InvariantCulture;
            // Charge and capacity are truncated to integers and formatted in invariant culture.
            // Example: Kenaz with 140/200 gives "… Zapas 140/200 Y • 3 Y/strzał".
            string head = "Moc Strażnika: " + g.Name
                + " • Zapas " + ((int)zapas).ToString(ci) + "/" + ((int)cap).ToString(ci) + " Y • ";
            if (!g.Support) return head + ((int)g.Cost).ToString(ci) + " Y/strzał";
            // Upkeep is formatted with "0.0#", and the dot is swapped for a Polish decimal comma:
            // 0.1 becomes "0,1" and 0.05 becomes "0,05". The suffix says "while healing" for
            // Berkano, a flat rate when MagiaWard736Rules.FlatUpkeep says so, and "per player"
            // otherwise.
            return head + g.Upkeep.ToString("0.0#", ci).Replace('.', ',')
                + (g.Rune == Berkano ? " Y/s podczas leczenia"
                    : MagiaWard736Rules.FlatUpkeep(g.Rune) ? " Y/s" : " Y/s na gracza");
        }

        /// <summary>
        /// SelfTest requires this text and ListLine not to contain a particular word, checked
        /// case-insensitively.
        /// </summary>
        internal const string HowTo =
            "Działa: w Kręgu (Tworzenie) zrób Kamień strażniczy z materiałów, w Zaklinaniu wyryj Moc "
            + "Strażnika (jedna z 24 run), potem użyj przedmiotu z ekwipunku lub paska. "
            + "Możesz również stawiać młotkiem. Krótkie E = bańka, przytrzymaj E = ładuj Zapas.";

        internal const string Note =
            "Uwaga: 1 runa na kamień, najwyżej 5 kamieni z Mocą na gracza. "
            + "Rozbiórka oddaje kamień (z runą, jeśli była) – pełny koszt craftu.";

        /// <summary>
        /// SelfTest checks that several rune names appear here, so renaming a rune means updating
        /// this list.
        /// </summary>
        internal const string ListLine =
            "Runy Mocy Strażnika – bojowe: Kenaz, Isaz, Thurisaz, Sowilo, Hagalaz, Laguz, Tiwaz, "
            + "Naudiz, Uruz, Ansuz; wsparcie: Eihwaz, Berkano, Algiz, Wunjo, Dagaz, Fehu, Othala, Jeran, Mannaz, Ingwaz, "
            + "Ehwaz, Pertho, Raidho, Gebo";

        // Wunjo +komfort.
        internal const int ComfortAdd = 2;

        internal static string DescOf(int rune)
        {
            // Returns null for an unknown id. The texts repeat numbers from the Guns rows
            // (cooldowns, damage, cost) and are not derived from them, so changing a row means
            // editing its text. SelfTest checks several substrings.
            switch (rune)
            {
                case Kenaz: return "Ognista kula co 3 s: 20 ognia i 10 obuchowych, rozprysk 2,5 m. 3 Y za strzał.";
                case Isaz: return "Lodowy odłamek co 2 s: 12 mrozu i 8 kłutych, spowalnia. 2 Y za strzał.";
                case Thurisaz: return "Salwa 3 kolców co 4 s, po 10 kłutych. 3 Y za salwę.";
                case Sowilo: return "Błysk co 6 s oślepia na 4 s (bossa na 1 s), bez obrażeń. 2 Y za błysk.";
                case Hagalaz: return "Grad 5 śnieżek z góry co 8 s, po 6 obuchowych i 6 mrozu. 5 Y za grad.";
                case Laguz: return "Fala co 4 s: 8 mrozu i odepchnięcie od kamienia. 2 Y za falę.";
                case Tiwaz: return "Smoła co 5 s: 5 trucizny i spowolnienie. 2 Y za strzał.";
                case Eihwaz: return "Sojusznicy w 15 m: +15% maks. kondycji i szybsze jej odnawianie. 0,05 Y/s na gracza.";
                case Berkano: return "Sojusznicy w 15 m leczą się 2 HP/s. 0,1 Y/s tylko podczas leczenia.";
                case Algiz: return "Sojusznicy w 15 m otrzymują o 15% mniej obrażeń. 0,05 Y/s na gracza.";
                case Wunjo: return "Sojusznicy w 15 m mają +2 komfortu. 0,05 Y/s na gracza.";
                case Dagaz: return "Co 10 s zdejmuje sojusznikom w 15 m truciznę, ogień, mróz, mokrość i krwawienie. 0,05 Y/s na gracza.";
                case Naudiz: return "Kradzież życia co 3 s: do 8 obrażeń faktycznie zadanych (po odpornościach/bloku/uniku) leczy najbardziej rannego sojusznika w 15 m; bez trafienia – bez leczenia i bez kosztu. 2 Y za udany strzał.";
                case Uruz: return "Grawitacyjne pchnięcie co 5 s odrzuca wrogów bliżej niż 5 m. 2 Y za pchnięcie.";
                case Fehu0: return "Dokłada rudę i paliwo z szaf/skrzyń do odlewni i pieca hutniczego w zasięgu 50 m. 0,05 Y/s.";
                case Shelter: return "W 15 m ogień nie gaśnie od deszczu, a budowle nie niszczeją od pogody. 0,05 Y/s.";
                case Jeran: return "W 15 m uprawy rosną ×1,5 i co jakiś czas trafiają do pobliskiej skrzyni. 0,08 Y/s.";
                case Ansuz: return "Przyzywa komara śmierci (Deathsquito), który raz użądli wroga i znika. 2 Y za przyzwanie.";
                case Mannaz: return "Co 60 s oznacza stwory w 80 m – znaczniki widzą sojusznicy w pobliżu. 2 Y za impuls + 0,05 Y/s.";
                case Ingwaz: return "Łata budowle w 15 m (WearNTear). 0,02 Y za 1 HP + 0,05 Y/s.";
                case Ehwaz: return "Oswojone zwierzęta/jeźdźce w 15 m regenerują HP i nie uciekają. 0,05 Y/s.";
                case Pertho: return "Gracz ≤5 HP utrzymuje min. 5 HP przez 10 s (potem odnowienie). 5 Y za uruchomienie.";
                case Raidho: return "Windy: w cylindrze Spacja = kolejny skok w górę (do 100 m), zejście łagodne. 1 Y/skok + 0,05 Y/s.";
                case Gebo: return "Wspólna skrzynia 3 slotów (per właściciel, uprawnieni). Serwer bez duplikacji. 0,05 Y/s.";
            }
            return null;
        }

        /// <summary>621: linia opisu w właściwościach Księgi Magów.</summary>
        internal static string BookLine(int rune)
        {
            // Null for ids missing from Guns; otherwise a support or combat prefix, the DescOf
            // text and the crafting hint.
            Gun g = Find(rune);
            if (g == null) return null;
            return (g.Support ? "Runa wsparcia kamienia strażniczego. " :
                "Runa bojowa kamienia strażniczego. ") + DescOf(rune) +
                " Wytwarzanie: Krąg runiczny (Tworzenie + Zaklinanie) → kamień z Mocą, potem młotek.";
        }

        /// <summary>621: czy runa to wsparcie (pobór bez pocisku).</summary>
        internal static bool IsSupport(int rune)
        {
            // False both for unknown ids and for combat runes.
            Gun g = Find(rune);
            return g != null && g.Support;
        }

        internal static bool Valid(int rune)
        {
            return Find(rune) != null;
        }

        /// <summary>738: znak runy futharku.</summary>
        internal static string GlyphChar(int rune)
        {
            // Empty string for any id without a glyph.
            switch (rune)
            {
                case Fehu0: return "ᚠ";
                case Uruz: return "ᚢ";
                case Thurisaz: return "ᚦ";
                case Ansuz: return "ᚨ";
                case Raidho: return "ᚱ";
                case Kenaz: return "ᚲ";
                case Gebo: return "ᚷ";
                case Wunjo: return "ᚹ";
                case Hagalaz: return "ᚺ";
                case Naudiz: return "ᚾ";
                case Isaz: return "ᛁ";
                case Jeran: return "ᛃ";
                case Eihwaz: return "ᛇ";
                case Pertho: return "ᛈ";
                case Algiz: return "ᛉ";
                case Sowilo: return "ᛊ";
                case Tiwaz: return "ᛏ";
                case Berkano: return "ᛒ";
                case Ehwaz: return "ᛖ";
                case Mannaz: return "ᛗ";
                case Laguz: return "ᛚ";
                case Ingwaz: return "ᛜ";
                case Dagaz: return "ᛞ";
                case Shelter: return "ᛟ";
            }
            return "";
        }

        /// <summary>Pierwsze zdanie opisu albo skrót do 80 znaków.</summary>
        internal static string ShortEffect(int rune)
        {
            // Decimal values in DescOf use commas, so a '.' marks the end of a sentence. Example:
            // Kenaz yields "Ognista kula co 3 s: 20 ognia i 10 obuchowych, rozprysk 2,5 m".
            string desc = DescOf(rune);
            if (string.IsNullOrEmpty(desc)) return "";
            int dot = desc.IndexOf('.');
            // Takes the first sentence only when its dot sits at index 1..89. Otherwise a text of
            // up to 80 characters is returned whole, and a longer one is cut to 77 characters plus
            // an ellipsis.
            if (dot > 0 && dot < 90) return desc.Substring(0, dot).Trim();
            if (desc.Length <= 80) return desc;
            return desc.Substring(0, 77).Trim() + "…";
        }

        /// <summary>738: podgląd kamienia z wyrytą runą.</summary>
        internal static string HoverEngraved(string pieceName, bool active, Gun g)
        {
            // With no rune, the piece name is shown as-is, and an empty string is shown when the
            // name is null.
            if (g == null) return pieceName ?? "";
            string state = active ? " Aktywny " : " wyłączony ";
            // A null piece name falls back to a default stone name.
            string head = (pieceName ?? "Runiczny kamień strażniczy") + " (" + state + ")";
            string name = g.Name;
            string effect = ShortEffect(g.Rune);
            // The glyph is left out of this text; SelfTest checks that the glyph character does
            // not appear.
            if (!string.IsNullOrEmpty(effect)) return head + " — " + name + ": " + effect;
            return head + " — " + name;
        }

        /// <summary>
        /// Each check adds its label to a list when it fails. The result is true only if the list
        /// stays empty, and detail lists the failures.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            var bad = new List<string>();
            // A local helper that records the label only on failure, so all checks run even after
            // one fails.
            void T(bool ok, string label) { if (!ok) bad.Add(label); }

            // Pins the table to 24 rows; adding a rune also means updating these counts.
            T(Guns.Length == 24, "24 run (10 bojowych, 14 wsparcia)");
            int support = 0, combat = 0;
            foreach (var g in Guns)
            {
                if (g.Support) support++; else combat++;
                // Every row in Guns must have a DescOf text, or its name is reported.
                if (string.IsNullOrEmpty(DescOf(g.Rune))) bad.Add("opis " + g.Name);
            }
            T(support == 14 && combat == 10 && IsSupport(Berkano) && !IsSupport(Kenaz) && !IsSupport(Naudiz)
                && !IsSupport(Ansuz) && Valid(Fehu0) && IsSupport(Fehu0) && Valid(Shelter) && Valid(Gebo)
                && Valid(Ansuz) && IsSpecialCombat(Find(Ansuz)) && Valid(Dagaz) && Valid(Naudiz) && Valid(Uruz),
                "14 wsparcia + Ansuz bojowa + Fehu");
            // Drain checks: 0 with nobody in range, 0.05 per player for Eihwaz, Berkano only for
            // the wounded, and 0 for a combat rune.
            T(SupportDrain(Find(Eihwaz), 0, 0) == 0f && Math.Abs(SupportDrain(Find(Eihwaz), 3, 0) - 0.15f) < 1e-5f
                && SupportDrain(Find(Berkano), 3, 0) == 0f && Math.Abs(SupportDrain(Find(Berkano), 3, 2) - 0.2f) < 1e-5f
                && SupportDrain(Find(Kenaz), 3, 3) == 0f,
                "wsparcie: 0 Y bez graczy, Eihwaz 0,05/gracz, Berkano 0,1 tylko rannym");
            T(Friendly(true, false, false, false) && Friendly(true, false, true, true) && !Friendly(true, false, true, false)
                && !Friendly(false, false, false, true) && !Friendly(true, true, false, true),
                "sojusznik: gracz (PvP tylko zaufany)");
            T(BookLine(Kenaz) != null && BookLine(Fehu0) != null && BookLine(Fehu0).Contains("Dokłada")
                && BookLine(Dagaz).StartsWith("Runa wsparcia") && Array.IndexOf(DagazStatuses, "Rested") < 0
                && DagazStatuses.Length == 4, "Dagaz bez Wypoczęcia/jedzenia");
            // Exact string comparison, so any change to Preview's separators or wording must be
            // mirrored here.
            T(Preview(Find(Berkano), 50f, 100f) == "Moc Strażnika: Berkano • Zapas 50/100 Y • 0,1 Y/s podczas leczenia"
                && Preview(Find(Eihwaz), 1f, 100f).EndsWith("0,05 Y/s na gracza"), "podgląd wsparcia");
            T(ListLine.IndexOf("działko", StringComparison.OrdinalIgnoreCase) < 0
                && HowTo.IndexOf("działko", StringComparison.OrdinalIgnoreCase) < 0, "bez słowa dz-iałko");

            Gun kenaz = Find(Kenaz);
            T(kenaz != null && kenaz.Fire == 20f && kenaz.Blunt == 10f && kenaz.Cooldown == 3f && kenaz.Range == 25f
                && kenaz.Cost == 3f && kenaz.Heat == 25f && kenaz.Splash == 2.5f, "Kenaz");
            Gun thurisaz = Find(Thurisaz);
            T(thurisaz != null && thurisaz.Count == 3 && thurisaz.Pierce == 10f && thurisaz.Heat == 20f, "Thurisaz");
            Gun hagalaz = Find(Hagalaz);
            T(hagalaz != null && hagalaz.Count == 5 && hagalaz.Heat == 35f && hagalaz.Cost == 5f && hagalaz.DropHeight == 8f, "Hagalaz");
            Gun sowilo = Find(Sowilo);
            T(sowilo != null && sowilo.Fire + sowilo.Frost + sowilo.Blunt + sowilo.Pierce + sowilo.Poison == 0f
                && sowilo.Status == "blind", "Sowilo bez obrażeń");
            T(BlindFor(true) == 1f && BlindFor(false) == 4f, "oślepienie 4 s / boss 1 s");

            // Classification cases: players, tamed, summons, peaceful herbivores, Dverger and the
            // dead are spared; wild AnimalsVeg, monsters and bosses are shot.
            T(!Shoots(Classify(false, true, false, false, false, "Players", false)), "gracz nigdy");
            T(!Shoots(Classify(false, false, true, false, false, "ForestMonsters", true)), "oswojone nigdy");
            T(!Shoots(Classify(false, false, false, true, false, "ForestMonsters", false)), "przywołańce nigdy");
            T(!Shoots(Classify(false, false, false, false, false, "AnimalsVeg", false, true)), "jeleń nigdy");
            T(Shoots(Classify(false, false, false, false, false, "AnimalsVeg", false, false)), "dzik = Hostile");
            T(!Shoots(Classify(false, false, true, false, false, "AnimalsVeg", false, false)), "oswojony dzik nie");
            T(!Shoots(Classify(false, false, false, false, false, "Dverger", false)), "Dvergr nigdy");
            T(!Shoots(Classify(true, false, false, false, false, "Undead", false)), "martwy nigdy");
            T(Shoots(Classify(false, false, false, false, false, "ForestMonsters", false))
                && Shoots(Classify(false, false, false, false, false, "Undead", false)), "wrogie potwory tak");
            T(Classify(false, false, false, false, true, "Boss", false) == Kind.Boss && Shoots(Kind.Boss), "boss tak");

            T(BlocksAccess(true, false) && !BlocksAccess(true, true) && !BlocksAccess(false, false),
                "dostęp: kamień z Mocą nie blokuje");
            // Capacity values 100/200/400, with stage 9 clamped to 400.
            T(Capacity(1) == 100f && Capacity(2) == 200f && Capacity(3) == 400f && Capacity(9) == 400f, "Zapas 100/200/400");
            T(StageAt(0.5f) == 0 && StageAt(EngraveHold) == 1 && StageAt(1.7f) == 2 && StageAt(9f) == 3
                && EngraveCost(3) == 30f, "etapy 10/20/30 Y");
            T(Range(kenaz, 20f) == 20f && Range(kenaz, 32f) == 25f, "zasięg ≤ promień");
            T(Cool(100f, 1f) == 92f && Overheats(100f) && !Overheats(99f), "ciepło");
            T(ScanEvery(true) == 1f && ScanEvery(false) == 10f, "skan 1/10 s, 0 Y/s w spoczynku");
            // One passing case for Kenaz, then one failing case per gate: disabled, short on
            // charge, cooldown not over, overheated.
            T(CanFire(kenaz, true, 3f, 5d, 5d, 0d) && !CanFire(kenaz, false, 3f, 5d, 5d, 0d)
                && !CanFire(kenaz, true, 2f, 5d, 5d, 0d) && !CanFire(kenaz, true, 3f, 5d, 6d, 0d)
                && !CanFire(kenaz, true, 3f, 5d, 5d, 6d),
                "strzał tylko włączony, z Zapasem, po odnowieniu i ostygnięciu");
            T(UnderLimit(4) && !UnderLimit(5), "5 kamieni z Mocą na gracza");
            T(OnHold(0.3f, Kenaz, Kenaz) == Engrave.Toggle && OnHold(0.7f, -1, Kenaz) == Engrave.Toggle
                && OnHold(0.7f, Kenaz, Kenaz) == Engrave.Pour && OnHold(0.7f, Isaz, Kenaz) == Engrave.Pour,
                "617: krótkie E / przytrzymaj = wlew (bez wyrycia)");
            T(MayPour(true, true, false, false, false) && !MayPour(false, true, false, false, false)
                && !MayPour(true, false, false, false, false) && !MayPour(true, true, true, false, false)
                && !MayPour(true, true, false, true, false) && !MayPour(true, true, false, false, true),
                "621 MayPour jak słup (bez Księgi/bańki)");

            // Every table row must accept pouring.
            bool allPour = true;
            foreach (var g in Guns)
                if (!PourOkForRune(g.Rune)) allPour = false;
            T(allPour && PourOkForRune(Wunjo) && PourOkForRune(Kenaz) && PourOkForRune(Naudiz) && PourOkForRune(Fehu0)
                && PourOkForRune(Shelter) && PourOkForRune(Gebo) && Guns.Length == 24, "737 wlew dla wszystkich 24 run");

            T(Preview(kenaz, 140f, 200f) == "Moc Strażnika: Kenaz • Zapas 140/200 Y • 3 Y/strzał", "podgląd");
            T(HoverMoc(Find(Wunjo), 83f, 400f) == "Moc Strażnika: Wunjo • Zapas 83/400 Y" && HoverHint.Contains("Ładuj"),
                "617 hover krótki");
            T(GlyphChar(Fehu0) == "ᚠ" && GlyphChar(Kenaz) == "ᚲ", "738 glyph chars");
            string engraved = HoverEngraved("Kamień strażniczy", true, Find(Fehu0));
            T(engraved.IndexOf("Fehu", StringComparison.Ordinal) >= 0 && engraved.IndexOf("ᚠ", StringComparison.Ordinal) < 0
                && engraved.IndexOf("Dokłada", StringComparison.Ordinal) >= 0, "738 hover engraved");
            T(DescOf(Wunjo).Contains("+2 komfortu") && BookLine(Wunjo).Contains("Krąg runiczny"),
                "617 Wunjo komfort + wytwarzanie");
            // Cross-checks Wunjo comfort handling in MagiaWardGun, expecting +2 applied once.
            T(MagiaWardGun.ComfortWithMoc(3, true) == 5 && MagiaWardGun.ComfortAfterNestedOverloads(3, true, true) == 5,
                "760 Wunjo +2 once");
            T(MagiaWardStoneRules.GlyphFade(true, true, 1f) == 1f && MagiaWardStoneRules.GlyphFade(true, true, 0f) == 0f,
                "617 glyph bez pękania – fade z Zapasu");

            T(IsSpecialCombat(Find(Naudiz)) && IsSpecialCombat(Find(Uruz)) && !IsSpecialCombat(Find(Kenaz))
                && !NeedsProjectile(Find(Naudiz)) && NeedsProjectile(Find(Kenaz)), "619 special vs pocisk");
            T(Find(Naudiz).Cooldown == 3f && Find(Naudiz).Cost == 2f && Math.Abs(NaudizSteal - 8f) < 0.0001f,
                "619 Naudiz liczby");
            T(Find(Uruz).Cooldown == 5f && Find(Uruz).Cost == 2f && Find(Uruz).Range == 5f
                && Math.Abs(UruzPushFor(false) - 100f) < 0.0001f && Math.Abs(UruzPushFor(true) - 25f) < 0.0001f,
                "619 Uruz push/boss");
            T(PickMostWounded(new[] { 50f, 10f, 80f }, new[] { 100f, 100f, 100f }) == 1
                && PickMostWounded(new[] { 100f, 100f }, new[] { 100f, 100f }) == -1, "619 most wounded");
            T(UruzShouldPay(1) && !UruzShouldPay(0), "619 Uruz koszt tylko przy wrogu");
            T(DescOf(Naudiz).Contains("faktycznie") && DescOf(Naudiz).Contains("bez trafienia") && DescOf(Uruz).Contains("5 m")
                && DescOf(Naudiz).IndexOf("działko", StringComparison.OrdinalIgnoreCase) < 0, "761 Naudiz opis real steal");
            // Confirms the fixed-8 helper still returns 8 for any input, next to the dealt-damage
            // helpers checked below it.
            T(Math.Abs(NaudizHealAlwaysSteal_OLD(0f) - 8f) < 0.0001f && Math.Abs(NaudizHealAlwaysSteal_OLD(3f) - 8f) < 0.0001f,
                "761 FAIL-old always steal");
            T(Math.Abs(NaudizHealFromDealt(8f) - 8f) < 0.0001f && Math.Abs(NaudizHealFromDealt(3.5f) - 3.5f) < 0.0001f
                && NaudizHealFromDealt(0f) == 0f && NaudizHealFromDealt(-1f) == 0f, "761 PASS heal=dealt");
            T(NaudizMayCharge(8f) && NaudizMayCharge(0.02f) && !NaudizMayCharge(0f) && !NaudizMayCharge(0.001f),
                "761 PASS charge iff dealt");
            T(ListLine.Contains("Naudiz") && ListLine.Contains("Uruz") && BookLine(Naudiz).Contains("Krąg runiczny"),
                "619 lista + Księga");
            T(NaudizHealNeedsRpc(false) && !NaudizHealNeedsRpc(true) && UruzPushViaDamage, "620 Naudiz heal RPC + Uruz Damage");

            string fehuDetail;
            // Runs the Fehu feed rules' own self-test and appends its detail to the label.
            T(MagiaWardFehuFeedRules.SelfTest(out fehuDetail), "734 Fehu feed " + fehuDetail);
            Gun fehu = Find(Fehu0);
            T(fehu != null && fehu.Support && Math.Abs(fehu.Upkeep - 0.05f) < 1e-5f && Math.Abs(fehu.Range - 50f) < 0.0001f
                && DescOf(Fehu0) != null && DescOf(Fehu0).Contains("Dokłada"), "737 Fehu match 734");
            T(DescOf(Shelter).Contains("deszczu") && DescOf(Jeran).Contains("×1,5") && DescOf(Ansuz).Contains("Deathsquito")
                && DescOf(Mannaz).Contains("80 m") && DescOf(Ingwaz).Contains("WearNTear") && DescOf(Ehwaz).Contains("Oswojone")
                && DescOf(Pertho).Contains("5 HP") && DescOf(Raidho).Contains("100 m") && DescOf(Gebo).Contains("3 slot"),
                "737 opisy");
            T(ListLine.Contains("Ansuz") && ListLine.Contains("Gebo") && ListLine.Contains("Raidho")
                && BookLine(Shelter) != null && BookLine(Gebo).Contains("Krąg runiczny"), "737 lista+Księga");
            T(IsSpecialCombat(Find(Ansuz)) && !NeedsProjectile(Find(Ansuz)) && Find(Ansuz).Cost == 2f, "737 Ansuz special");
            string rulesDetail;
            // Runs MagiaWard736Rules' self-test the same way.
            T(MagiaWard736Rules.SelfTest(out rulesDetail), "737 rules " + rulesDetail);

            // "ok" when nothing failed; otherwise the failed labels joined with commas.
            detail = bad.Count == 0 ? "ok" : string.Join(", ", bad);
            return bad.Count == 0;
        }
    }
}
