/*
 * Holds the tuning constants, the creature catalogue and pure rule functions for four elemental
 * creatures (fire, water, air, earth). Apart from the mutable Enabled flag, it keeps no state.
 * Callers reach a creature either by its Kind, which indexes All directly, or by a prefab name
 * through ByPrefab. Drops, Wild and Well then supply that kind's loot table, natural-spawn entry
 * and well cost. The other functions turn a distance, elapsed time, health fraction or growth
 * value into damage, phase, counts, angles or scale, and clamp out-of-range or NaN input instead
 * of throwing. CatalogOk and AirVortexSelfTest check that the tables and constants agree with one
 * another, including the enum order that Get relies on.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Żywiołaki 970: stałe, katalog i czyste reguły czterech żywiołaków
    /// (ogień, woda, powietrze, ziemia): łupy, spawn naturalny, koszty studni,
    /// fazy ataków, obrażenia zależne od odległości i wzrost ziemi.
    /// </summary>
    internal static class MagiaZywiolaki970Rules
    {
        internal const string LogPrefix = "Żywiołaki 970: ";

        // ---------------------------------------------------------------
        // Włącznik ogólny.
        // ---------------------------------------------------------------

        internal static bool Enabled;

        internal const string KEnabled = "ZywiolakiWlaczoneV1";

        /// <summary>
        /// The feature counts as on when either the configuration switch or the test flag is set,
        /// so the only combination that gives false is both being false.
        /// </summary>
        internal static bool EnabledOf(bool cfgOn, bool testFlag)
        {
            return cfgOn || testFlag;
        }

        // ---------------------------------------------------------------
        // Klucze stanu i RPC.
        // ---------------------------------------------------------------

        internal const int KindCount = 4;

        /// <summary>
        /// State keys and RPC names are compared as exact strings, so values stored or sent under
        /// an old spelling are not found after a rename.
        /// </summary>
        internal const string ZFaza = "mr970_faza";
        internal const string ZFazaT = "mr970_fazat";
        internal const string ZRozmiar = "mr970_rozmiar";
        internal const string ZWegiel = "mr970_wegiel";
        internal const string ZRuda = "mr970_ruda";
        internal const string ZUnosi = "mr970_unosi";

        internal const string RpcStrike = "MR970_Piorun";
        internal const string RpcVolley = "MR970_Salwa";

        /// <summary>
        /// Phase codes are grouped by kind in blocks of ten: fire 1–2, water 11–13, air 21–22 and
        /// earth 31–35. All kinds share 0 as idle, so a code never means two things. WaterPhaseAt
        /// returns only values from the water block or FIdle.
        /// </summary>
        internal const int FIdle = 0;
        internal const int FFireErupt = 1;
        internal const int FFireMantle = 2;
        internal const int FWaterSpikes = 11;
        internal const int FWaterBall = 12;
        internal const int FWaterVolley = 13;
        internal const int FAirCharge = 21;
        internal const int FAirStorm = 22;
        internal const int FEarthGrow = 31;
        internal const int FEarthBig = 32;
        internal const int FEarthWindup = 33;
        internal const int FEarthCharge = 34;
        internal const int FEarthShrink = 35;

        // ---------------------------------------------------------------
        // Losowanie spawnu.
        // ---------------------------------------------------------------

        internal const float WildChanceV2 = 20f;
        /// <summary>
        /// Each chance/minutes pair is a percentage and an interval in minutes, stored beside its
        /// own configuration key string. The V2 pair (20 %, 18 min) matches the Wild table entries,
        /// whose Interval 1080 equals 18 × 60.
        /// </summary>
        internal const float WildMinutesV2 = 18f;
        internal const string KChance = "ZywiolakiSzansaV2";
        internal const string KMinutes = "ZywiolakiOdstepMinutV2";

        internal const float WildChanceV3 = 15f;
        internal const float WildMinutesV3 = 25f;
        internal const string KChanceV3 = "ZywiolakiSzansaV3";
        internal const string KMinutesV3 = "ZywiolakiOdstepMinutV3";

        internal const float WildChanceV4 = 25f;
        internal const float WildMinutesV4 = 15f;
        internal const string KChanceV4 = "ZywiolakiSzansaV4";
        internal const string KMinutesV4 = "ZywiolakiOdstepMinutV4";

        /// <summary>Pierwszy losowy odstęp po załadowaniu świata.</summary>
        internal const float FirstRollMinMinutes = 1f;
        /// <summary>
        /// FirstRollMinutes interpolates linearly between FirstRollMinMinutes and this value, so
        /// the first attempt lands between 1 and 2 minutes.
        /// </summary>
        internal const float FirstRollMaxMinutes = 2f;

        internal const float WildChanceV5 = 35f;
        internal const float WildMinutesV5 = 12f;
        /// <summary>
        /// NextRollAt never waits less than this, so a zero or negative configured interval still
        /// gives a one-minute gap.
        /// </summary>
        internal const float RetryMinutes = 1f;
        internal const string KChanceV5 = "ZywiolakiSzansaV5";
        internal const string KMinutesV5 = "ZywiolakiOdstepMinutV5";

        // ---------------------------------------------------------------
        // Dobór miejsca wokół gracza.
        // ---------------------------------------------------------------

        internal const float NearPlayerM = 150f;
        internal const float SpawnMinM = 18f;
        internal const float SpawnMaxM = 36f;

        // ---------------------------------------------------------------
        // Ogień.
        // ---------------------------------------------------------------

        internal const float FireRuneSec = 1f;
        internal const float FireColumnSec = 1.4f;
        internal const float FireColumnH = 6f;
        internal const float FireMantleH = 2.7f;
        /// <summary>
        /// FireEruptDamage splits the eruption into two rings: 30 damage up to 1.5 m and 18 damage
        /// from above 1.5 m to 3.5 m.
        /// </summary>
        internal const float FireBlastR = 1.5f;
        internal const float FireWaveR = 3.5f;
        internal const float FireBlastDmg = 30f;
        internal const float FireWaveDmg = 18f;
        internal const float FireWavePush = 30f;
        internal const float FireMantleR = 1.4f;
        /// <summary>
        /// FireMantleTickDamage combines these two values: 12 per second × 0.5 s per tick = 6
        /// damage each tick.
        /// </summary>
        internal const float FireMantleDps = 12f;
        internal const float FireTick = 0.5f;
        internal const float FireRearmSec = 20f;
        internal const float FireWoodR = 1.8f;
        internal const float FireWoodDps = 8f;
        /// <summary>
        /// CoalDue pairs these two values: a drop needs at least 14 m since the last one, and stops
        /// after six.
        /// </summary>
        internal const float FireCoalStepM = 14f;
        internal const int FireCoalMax = 6;
        internal const float FireRainDps = 2f;

        // ---------------------------------------------------------------
        // Woda.
        // ---------------------------------------------------------------

        internal const float WaterTriggerR = 8f;
        internal const float WaterCd = 12f;
        internal const float WaterSpikesSec = 1f;
        internal const float WaterBallSec = 0.8f;
        internal const float WaterVolleySec = 0.8f;
        internal const float WaterSpikeR = 2.5f;
        internal const float WaterSpikeR0 = 1.0f;
        internal const float WaterSpikePierce = 20f;
        internal const float WaterSpikeFrost = 10f;
        internal const float WaterBoltPierce = 15f;
        internal const float WaterBoltFrost = 15f;
        internal const float WaterBoltSpeed = 18f;
        internal const float WaterBoltRange = 20f;
        internal const float WaterBoltHitR = 0.7f;
        /// <summary>
        /// SlowAfterHit chooses between these two values. A first hit applies -0.3, and any hit on
        /// a target already at -0.3 or lower applies -0.5.
        /// </summary>
        internal const float WaterSlow1 = -0.3f;
        internal const float WaterSlow2 = -0.5f;
        internal const float WaterSlowSec = 4f;
        internal const float WaterBallPhysResist = 0.5f;
        internal const float WaterFogR = 6f;

        // ---------------------------------------------------------------
        // Powietrze.
        // ---------------------------------------------------------------
        internal const float AirMinR = 0f;
        internal const float AirMaxR = 6f;
        internal const float AirCd = 14f;
        internal const float AirChargeSec = 1f;
        internal const float AirStormSec = 4f;
        /// <summary>
        /// The interval is one third of a second, so AirStrikeCount gives round(4 / 0.333…) = 12
        /// strikes for a 4-second storm.
        /// </summary>
        internal const float AirStrikeEvery = 1f / 3f;
        internal const float AirStrikeR = 2f;
        internal const float AirStrikeHitR = 1.3f;
        internal const float AirLightning = 8f;
        internal const float AirHail = 4f;
        internal const float AirStaminaDrain = 15f;
        internal const float AirExhaustSec = 6f;
        internal const float AirExhaustRegen = 0.8f;
        internal const float AirLiftR = 8f;
        internal const float AirLiftSec = 6f;
        internal const float AirLiftCd = 10f;
        internal const float AirLiftH = 2.5f;
        internal const int AirLiftMax = 6;

        /// <summary>
        /// AirBand spreads this many rings from bottom to top, and AirVortexSelfTest requires at
        /// least three.
        /// </summary>
        internal const int AirBands = 8;
        /// <summary>
        /// AirVortexSelfTest requires the storm blue (0.34) to stay below the core blue (1.0).
        /// </summary>
        internal const float AirCoreR = 0.96f, AirCoreG = 0.97f, AirCoreB = 1f;
        internal const float AirStormR = 0.20f, AirStormG = 0.22f, AirStormB = 0.34f;

        // ---------------------------------------------------------------
        // Ziemia.
        // ---------------------------------------------------------------

        internal const float EarthGrowSec = 2f;
        internal const float EarthShrinkSec = 1.5f;
        internal const float EarthIdleShrink = 30f;
        internal const float EarthScaleSmall = 1.0f;
        /// <summary>
        /// EarthScale interpolates between these two scales by the growth value in [0, 1].
        /// </summary>
        internal const float EarthScaleBig = 2.4f;
        internal const float EarthChargeMin = 5f;
        /// <summary>
        /// EarthCanCharge accepts distances from 5 m to 14 m inclusive, and only for the big form.
        /// </summary>
        internal const float EarthChargeMax = 14f;
        internal const float EarthChargeCd = 7f;
        internal const float EarthWindupSec = 0.6f;
        internal const float EarthChargeSpeed = 10f;
        internal const float EarthChargeMaxM = 12f;
        internal const float EarthRamDmg = 40f;
        internal const float EarthRamPush = 120f;
        internal const float EarthRamHitR = 1.8f;
        internal const float EarthStoneR = 3f;
        /// <summary>
        /// EarthStones interpolates between 11 and 40 stones by the growth value.
        /// </summary>
        internal const int EarthStonesSmall = 11;
        internal const int EarthStonesBig = 40;
        internal const float EarthOreR = 40f;
        internal const float EarthOreScanSec = 10f;

        // ---------------------------------------------------------------
        // Żywiołaki.
        // ---------------------------------------------------------------

        internal enum Kind { Fire, Water, Air, Earth }

        /// <summary>
        /// One catalogue entry per creature, holding the names, texts, model and icon files, stats
        /// and faction. HpBig differs from Hp only for earth, and CatalogOk rejects any entry whose
        /// HpBig is below Hp.
        /// </summary>
        internal sealed class Spec
        {
            public Kind Kind;
            public string Prefab;
            public string Base;
            public string Pl, En;
            public string DescPl, DescEn;
            public string DropPrefab;
            public string DropPl, DropEn;
            public string DropDescPl, DropDescEn;
            public string DropBase;     // ikona i materiał łupu
            public string Icon;         // ikona stwora
            public string Glb;
            public float Hp;
            public float HpBig;         // duża forma ziemi
            public float Speed, RunSpeed;
            public float MeleeDmg, MeleePush, MeleeCd;
            public string Faction;
            public bool Flying;
        }

        /// <summary>
        /// Entries must stay in Kind enum order (Fire 0, Water 1, Air 2, Earth 3), because Get
        /// indexes this array by (int)Kind. CatalogOk checks that order and also checks for exactly
        /// four entries.
        /// </summary>
        internal static readonly MagiaZywiolaki970Rules.Spec[] All = new MagiaZywiolaki970Rules.Spec[]
        {
            new MagiaZywiolaki970Rules.Spec
            {
                Kind = MagiaZywiolaki970Rules.Kind.Fire,
                Prefab = "MagiaRuniczna_ZywiolakOgnia",
                Base = "Ghost",
                Pl = "Żywiołak Ognia",
                En = "Fire Elemental",
                DescPl = "Ognik z bazaltowym rdzeniem. Gdy cię zauważy, wybucha wokół niego słup ognia.",
                DescEn = "A wisp with a basalt core. When it notices you, a column of fire erupts around it.",
                DropPrefab = "MagiaRuniczna_ZarzacyRdzen",
                DropPl = "Żarzący Rdzeń", DropEn = "Glowing Core",
                DropDescPl = "Gorący rdzeń Żywiołaka Ognia. Materiał do run ognia.",
                DropDescEn = "The hot core of a Fire Elemental. A material for fire runes.",
                DropBase = "SurtlingCore", Icon = "ikona_ognia.png", Glb = "zyw970_fire.glb",
                Hp = 110f, HpBig = 110f, Speed = 4f, RunSpeed = 7f,
                MeleeDmg = 18f, MeleePush = 20f, MeleeCd = 3f, Faction = "Demon", Flying = true
            },
            new MagiaZywiolaki970Rules.Spec
            {
                Kind = MagiaZywiolaki970Rules.Kind.Water,
                Prefab = "MagiaRuniczna_ZywiolakWody",
                Base = "Ghost",
                Pl = "Żywiołak Wody",
                En = "Water Elemental",
                DescPl = "Kula wody z lodowym rdzeniem, otoczona mgłą. Wypuszcza lodowe kolce dookoła.",
                DescEn = "An orb of water with an ice core, wrapped in mist. It fires ice spikes all around.",
                DropPrefab = "MagiaRuniczna_LodoweSerce",
                DropPl = "Lodowe Serce", DropEn = "Ice Heart",
                DropDescPl = "Lodowy rdzeń Żywiołaka Wody.",
                DropDescEn = "The icy core of a Water Elemental.",
                DropBase = "FreezeGland", Icon = "ikona_wody.png", Glb = "zyw970_water.glb",
                Hp = 225f, HpBig = 225f, Speed = 3f, RunSpeed = 5.5f,
                MeleeDmg = 22f, MeleePush = 30f, MeleeCd = 2.5f, Faction = "MountainMonsters", Flying = true
            },
            new MagiaZywiolaki970Rules.Spec
            {
                Kind = MagiaZywiolaki970Rules.Kind.Air,
                Prefab = "MagiaRuniczna_ZywiolakPowietrza",
                Base = "Ghost",
                Pl = "Żywiołak Powietrza",
                En = "Air Elemental",
                DescPl = "Wir wiatru z chmurą burzową w środku. Pioruny i grad lecą z niego samego; unosi luźne przedmioty.",
                DescEn = "A wind vortex with a thundercloud inside. Lightning and hail come out of it; it lifts loose items.",
                DropPrefab = "MagiaRuniczna_IskraBurzy",
                DropPl = "Iskra Burzy", DropEn = "Storm Spark",
                DropDescPl = "Uwięzione wyładowanie Żywiołaka Powietrza.",
                DropDescEn = "A trapped discharge of an Air Elemental.",
                DropBase = "Thunderstone", Icon = "ikona_powietrza.png", Glb = "zyw970_air.glb",
                Hp = 190f, HpBig = 190f, Speed = 4f, RunSpeed = 8f,
                MeleeDmg = 10f, MeleePush = 40f, MeleeCd = 4f, Faction = "PlainsMonsters", Flying = true
            },
            new MagiaZywiolaki970Rules.Spec
            {
                Kind = MagiaZywiolaki970Rules.Kind.Earth,
                Prefab = "MagiaRuniczna_ZywiolakZiemi",
                Base = "Boar",                       // jasny odnośnik: dzik
                Pl = "Żywiołak Ziemi",
                En = "Earth Elemental",
                DescPl = "Mały kamienny stwór, który przy walce obrasta głazami i taranuje jak dzik. Lgnie do rud.",
                DescEn = "A small stone creature that grows boulders in battle and rams like a boar. Drawn to ores.",
                DropPrefab = "MagiaRuniczna_RdzenZiemi",
                DropPl = "Rdzeń Ziemi", DropEn = "Earth Core",
                DropDescPl = "Żarzący się kamienny rdzeń Żywiołaka Ziemi.",
                DropDescEn = "The glowing stone core of an Earth Elemental.",
                DropBase = "Flint", Icon = "ikona_ziemi.png", Glb = "zyw970_earth.glb",
                Hp = 100f, HpBig = 200f, Speed = 2.5f, RunSpeed = 6f,
                MeleeDmg = 25f, MeleePush = 40f, MeleeCd = 2f, Faction = "ForestMonsters", Flying = false
            }
        };

        /// <summary>Życie żywiołaka ziemi: pełny wzrost daje dużą formę.</summary>
        internal static float EarthMaxHp(float grow)
        {
            // The 0.999 threshold lets a growth value just under 1 still count as full size. For
            // example, grow 0.9995 gives HpBig 200, while grow 0.99 still gives Hp 100.
            return grow >= 0.999f ? MagiaZywiolaki970Rules.Get(MagiaZywiolaki970Rules.Kind.Earth).HpBig
                : MagiaZywiolaki970Rules.Get(MagiaZywiolaki970Rules.Kind.Earth).Hp;
        }

        /// <summary>Szarża tylko w dużej formie i w zasięgu.</summary>
        internal static bool EarthCanCharge(float dist, bool big)
        {
            // Both bounds are inclusive. A big earth elemental at 5 m or at 14 m may charge, at
            // 4.9 m it may not, and the small form never may.
            return big && dist >= EarthChargeMin && dist <= EarthChargeMax;
        }

        /// <summary>
        /// Matches by prefix, so instance and variant names that begin with a listed name also
        /// count. For example, "MineRock_Copper_frac" lowercases to a string starting with
        /// "minerock_copper" and returns true.
        /// </summary>
        internal static bool IsOre(string prefabName)
        {
            // A null or empty name is never ore, and returning early here keeps ToLowerInvariant
            // from being called on null.
            if (string.IsNullOrEmpty(prefabName))
                return false;
            // Only the candidate is lowercased, so every entry in OreNames must itself be
            // lowercase to ever match.
            string low = prefabName.ToLowerInvariant();
            foreach (string name in OreNames)
                if (low.StartsWith(name))
                    return true;
            return false;
        }

        internal static readonly bool InWell = true;

        /// <summary>Dawcy cząstek z gry dla chmury powietrza.</summary>
        internal static readonly string[] AirCloudDonors = new string[]
        {
            "vfx_Smoke", "vfx_SmokeTrail", "fx_smoke",
            "sfx_ghost_death", "vfx_ghost_death", "fx_ghost_death",
            "vfx_Potion_stamina_medium", "fx_eikthyr_stomp", "Ghost"
        };

        /// <summary>
        /// The entries are lowercase prefixes compared by IsOre against a lowercased prefab name. A
        /// mixed-case entry added here would never match.
        /// </summary>
        internal static readonly string[] OreNames = new string[]
        {
            "rock4_copper", "minerock_copper", "minerock_tin", "silvervein",
            "mudpile", "minerock_iron", "minerock_obsidian",
            "minerock_meteorite", "minerock_blackmarble"
        };

        // ---------------------------------------------------------------
        // Spawn naturalny.
        // ---------------------------------------------------------------

        internal sealed class WildSpawn
        {
            public Kind Kind;
            public string Name;
            public string Biome;
            public float Chance, Interval;
            public int Max, GroupMin, GroupMax;
            /// <summary>
            /// No entry in Wild sets these fields, so every natural spawn keeps day and night on
            /// and the altitude window -1000 to 1000.
            /// </summary>
            public bool Day = true, Night = true;
            public float MinAlt = -1000f, MaxAlt = 1000f;
            public string Env;
            /// <summary>
            /// MinOcean is left at 0 in every entry. Only water raises MaxOcean, to 40; the other
            /// three keep 0.
            /// </summary>
            public float MinOcean, MaxOcean;
        }

        /// <summary>
        /// There is one entry per kind. CatalogOk limits Chance to (0, 20], Interval to at least
        /// 600, Max to 1–2 and GroupMax to at least GroupMin, and requires all four kinds to
        /// appear.
        /// </summary>
        internal static readonly MagiaZywiolaki970Rules.WildSpawn[] Wild = new MagiaZywiolaki970Rules.WildSpawn[]
        {
            new MagiaZywiolaki970Rules.WildSpawn { Kind = MagiaZywiolaki970Rules.Kind.Fire,
                Name = "MR988_Ogien", Biome = "All", Chance = 20f, Interval = 1080f, Max = 2, GroupMin = 1, GroupMax = 1,
                MaxOcean = 0f },
            new MagiaZywiolaki970Rules.WildSpawn { Kind = MagiaZywiolaki970Rules.Kind.Water,
                Name = "MR988_Woda", Biome = "All", Chance = 20f, Interval = 1080f, Max = 2, GroupMin = 1, GroupMax = 1,
                MaxOcean = 40f },
            new MagiaZywiolaki970Rules.WildSpawn { Kind = MagiaZywiolaki970Rules.Kind.Air,
                Name = "MR988_Powietrze", Biome = "All", Chance = 20f, Interval = 1080f, Max = 2, GroupMin = 1, GroupMax = 1,
                MaxOcean = 0f },
            new MagiaZywiolaki970Rules.WildSpawn { Kind = MagiaZywiolaki970Rules.Kind.Earth,
                Name = "MR988_Ziemia", Biome = "All", Chance = 20f, Interval = 1080f, Max = 2, GroupMin = 1, GroupMax = 1,
                MaxOcean = 0f }
        };

        // ---------------------------------------------------------------
        // Studnia: koszty i wymagania.
        // ---------------------------------------------------------------

        internal sealed class WellCost
        {
            public Kind Kind;
            /// <summary>
            /// Id names the entry, and Boss is a key string that CatalogOk requires to be
            /// non-empty. Item1/N1 and Item2/N2 are the two item costs, each at least 1.
            /// </summary>
            public string Id, Boss;
            public string Item1, Item2;
            public int N1, N2, CooldownDays;
        }

        /// <summary>
        /// This list is in a different order from the Kind enum, so an entry must be found by its
        /// Kind field, never by index. CatalogOk rejects a duplicate kind and requires all four
        /// kinds.
        /// </summary>
        internal static readonly MagiaZywiolaki970Rules.WellCost[] Well = new MagiaZywiolaki970Rules.WellCost[]
        {
            new MagiaZywiolaki970Rules.WellCost { Kind = MagiaZywiolaki970Rules.Kind.Earth,
                Id = "zyw_ziemia", Boss = "defeated_gdking", Item1 = "Stone", N1 = 30,
                Item2 = "TrophyTheElder", N2 = 1, CooldownDays = 3 },
            new MagiaZywiolaki970Rules.WellCost { Kind = MagiaZywiolaki970Rules.Kind.Fire,
                Id = "zyw_ogien", Boss = "defeated_bonemass", Item1 = "SurtlingCore", N1 = 3,
                Item2 = "Coal", N2 = 20, CooldownDays = 3 },
            new MagiaZywiolaki970Rules.WellCost { Kind = MagiaZywiolaki970Rules.Kind.Water,
                Id = "zyw_woda", Boss = "defeated_dragon", Item1 = "FreezeGland", N1 = 5,
                Item2 = "Crystal", N2 = 3, CooldownDays = 3 },
            new MagiaZywiolaki970Rules.WellCost { Kind = MagiaZywiolaki970Rules.Kind.Air,
                Id = "zyw_powietrze", Boss = "defeated_goblinking", Item1 = "Thunderstone", N1 = 1,
                Item2 = "Feathers", N2 = 10, CooldownDays = 3 }
        };

        /// <summary>
        /// One loot line: between Min and Max of Item, dropped with probability Chance. CatalogOk
        /// requires 1 ≤ Min ≤ Max and 0 &lt; Chance ≤ 1.
        /// </summary>
        internal struct Drop
        {
            public string Item;
            public int Min, Max;
            public float Chance;
        }

        /// <summary>
        /// There is no bounds check. A Kind value outside 0–3 makes the array access throw
        /// IndexOutOfRangeException.
        /// </summary>
        internal static MagiaZywiolaki970Rules.Spec Get(MagiaZywiolaki970Rules.Kind k)
        {
            return All[(int)k];
        }

        internal static MagiaZywiolaki970Rules.Spec ByPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                return null;
            // Removing the "(Clone)" suffix that Unity adds to instantiated objects lets a live
            // instance name map back to its catalogue entry. For example,
            // "MagiaRuniczna_ZywiolakWody(Clone)" resolves to the water spec, and an unknown name
            // gives null.
            string p = prefab.Replace("(Clone)", "").Trim();
            foreach (MagiaZywiolaki970Rules.Spec s in All)
                if (s.Prefab == p)
                    return s;
            return null;
        }

        internal static MagiaZywiolaki970Rules.Drop[] Drops(MagiaZywiolaki970Rules.Kind k)
        {
            // A new array is built on every call, so a caller may change the result without
            // affecting later calls. The first line is always the creature's own DropPrefab at
            // chance 1, which CatalogOk checks.
            switch (k)
            {
                case MagiaZywiolaki970Rules.Kind.Fire:
                    return new MagiaZywiolaki970Rules.Drop[]
                    {
                        D(Get(k).DropPrefab, 1, 1, 1f),
                        D("SurtlingCore", 1, 1, 0.3f),
                        D("Coal", 3, 6, 1f)
                    };
                case MagiaZywiolaki970Rules.Kind.Water:
                    return new MagiaZywiolaki970Rules.Drop[]
                    {
                        D(Get(k).DropPrefab, 1, 1, 1f),
                        D("FreezeGland", 1, 2, 1f),
                        D("Crystal", 1, 1, 0.5f)
                    };
                case MagiaZywiolaki970Rules.Kind.Air:
                    return new MagiaZywiolaki970Rules.Drop[]
                    {
                        D(Get(k).DropPrefab, 1, 1, 1f),
                        D("Thunderstone", 1, 1, 0.25f),
                        D("Feathers", 2, 4, 1f)
                    };
                // Earth falls through to this branch, and so does any Kind value outside the
                // enum's four names.
                default:
                    return new MagiaZywiolaki970Rules.Drop[]
                    {
                        D(Get(k).DropPrefab, 1, 1, 1f),
                        D("Stone", 6, 12, 1f),
                        D("Flint", 2, 4, 1f),
                        D("CopperOre", 1, 3, 0.20f),
                        D("TinOre", 1, 3, 0.20f)
                    };
            }
        }

        /// <summary>
        /// Argument order is item, minimum, maximum, chance; swapping the two counts would fail
        /// CatalogOk's Max ≥ Min check.
        /// </summary>
        private static MagiaZywiolaki970Rules.Drop D(string i, int a, int b, float c)
        {
            return new MagiaZywiolaki970Rules.Drop { Item = i, Min = a, Max = b, Chance = c };
        }

        // --- Pierwsza próba po wejściu do świata: od 1 do 2 minut, zależnie od losu.
        internal static float FirstRollMinutes(float roll01)
        {
            // Clamping keeps the result within 1–2 minutes. A roll of 0.5 gives 1.5 minutes, and a
            // roll of 1.7 is clamped to 1 and gives 2.
            if (roll01 < 0f) roll01 = 0f;
            if (roll01 > 1f) roll01 = 1f;
            return MagiaZywiolaki970Rules.FirstRollMinMinutes
                + (MagiaZywiolaki970Rules.FirstRollMaxMinutes - MagiaZywiolaki970Rules.FirstRollMinMinutes) * roll01;
        }

        internal static bool RollHits(float roll01, float chancePercent)
        {
            // A hit needs a roll in [0, chance/100). With 35 %, a roll of 0.34 hits and 0.35
            // misses. A chance of 0 never hits, a chance of 100 hits every roll in [0, 1), and a
            // negative roll never hits.
            return roll01 >= 0f && roll01 < chancePercent / 100f;
        }

        internal static double NextRollAt(double now, float minutes)
        {
            // The result is now plus the minutes in seconds, with at least RetryMinutes. For
            // example, now 1000 with 12 minutes gives 1720, and with 0.5 minutes gives 1060.
            return now + Math.Max(MagiaZywiolaki970Rules.RetryMinutes, minutes) * 60.0;
        }

        // --- Ogień: 30 na rdzeniu, 18 w zewnętrznym okrążeniu.
        internal static float FireEruptDamage(float dist)
        {
            // Negative and NaN distances give no damage. Beyond 3.5 m the result is also 0; for
            // example, 1.0 m gives 30, 2.0 m gives 18 and 4.0 m gives 0.
            if (dist < 0f || float.IsNaN(dist))
                return 0f;
            if (dist <= MagiaZywiolaki970Rules.FireBlastR)
                return MagiaZywiolaki970Rules.FireBlastDmg;
            if (dist <= MagiaZywiolaki970Rules.FireWaveR)
                return MagiaZywiolaki970Rules.FireWaveDmg;
            return 0f;
        }

        internal static bool FireRearmed(float secNoTarget)
        {
            // The fire eruption is ready again only after 20 seconds without a target.
            return secNoTarget >= MagiaZywiolaki970Rules.FireRearmSec;
        }

        internal static bool FireBurnsMaterial(string materialType)
        {
            // The comparison is exact and case-sensitive, so only the two strings "Wood" and
            // "HardWood" burn.
            return materialType == "Wood" || materialType == "HardWood";
        }

        internal static bool CoalDue(float metersSinceLast, int dropped)
        {
            // Both conditions must hold. With five coal already dropped and 15 m travelled this
            // returns true; with six dropped it returns false at any distance.
            return dropped < MagiaZywiolaki970Rules.FireCoalMax
                && metersSinceLast >= MagiaZywiolaki970Rules.FireCoalStepM;
        }

        internal static float FireMantleTickDamage()
        {
            return MagiaZywiolaki970Rules.FireMantleDps * MagiaZywiolaki970Rules.FireTick;
        }

        // --- Woda.
        internal static int VolleyCount(float hpFrac)
        {
            // NaN is treated as full health, and other values are clamped to [0, 1] before
            // scaling.
            if (float.IsNaN(hpFrac))
                hpFrac = 1f;
            hpFrac = Math.Max(0f, Math.Min(1f, hpFrac));
            // The count goes from 18 at full health toward 36 at zero health, and odd results are
            // raised to the next even number. At half health, 18 + 9 = 27 becomes 28. At 0.75, the
            // term 4.5 rounds to even as 4, giving 22.
            int n = 18 + (int)Math.Round((1f - hpFrac) * 18f);
            if (n % 2 == 1)
                ++n;
            // The final clamp keeps the count within 18–36 even after the odd-to-even step.
            return Math.Max(18, Math.Min(36, n));
        }

        internal static float[] VolleyAngles(int n, float start)
        {
            // A count below 1 still yields one angle, so the division below never divides by zero.
            if (n < 1)
                n = 1;
            float[] a = new float[n];
            for (int i = 0; i < n; ++i)
            {
                // Angles are spaced evenly by 360/n from the start angle. For n 4 and start 350,
                // the results are 350, 80, 170 and 260.
                float v = start + i * 360f / n;
                v %= 360f;
                // C# % keeps the sign of the dividend, so a start of -30 leaves -30 after the
                // modulo; adding 360 maps it to 330.
                if (v < 0f)
                    v += 360f;
                a[i] = v;
            }
            return a;
        }

        internal static float SlowAfterHit(float current)
        {
            // The -0.2999 tolerance lets a stored -0.3 that comes back slightly above -0.3 still
            // count as already slowed, and escalate to -0.5.
            return current <= -0.2999f
                ? MagiaZywiolaki970Rules.WaterSlow2
                : MagiaZywiolaki970Rules.WaterSlow1;
        }

        /// <summary>
        /// Maps time since the attack began onto consecutive windows: spikes for [0, 1), ball for
        /// [1, 1.8), volley for [1.8, 2.6), and idle outside them. For example, t 2.0 gives
        /// FWaterVolley.
        /// </summary>
        internal static int WaterPhaseAt(float t)
        {
            if (t < 0f)
                return MagiaZywiolaki970Rules.FIdle;
            if (t < MagiaZywiolaki970Rules.WaterSpikesSec)
                return MagiaZywiolaki970Rules.FWaterSpikes;
            if (t < MagiaZywiolaki970Rules.WaterSpikesSec + MagiaZywiolaki970Rules.WaterBallSec)
                return MagiaZywiolaki970Rules.FWaterBall;
            if (t < MagiaZywiolaki970Rules.WaterSpikesSec + MagiaZywiolaki970Rules.WaterBallSec
                + MagiaZywiolaki970Rules.WaterVolleySec)
                return MagiaZywiolaki970Rules.FWaterVolley;
            return MagiaZywiolaki970Rules.FIdle;
        }

        internal static float WaterSpikeDamage(float dist)
        {
            // Spikes deal 20 pierce anywhere from 0 to 2.5 m inclusive, and nothing beyond that or
            // at a negative distance.
            return dist >= 0f && dist <= MagiaZywiolaki970Rules.WaterSpikeR
                ? MagiaZywiolaki970Rules.WaterSpikePierce
                : 0f;
        }

        /// <summary>
        /// Returns the horizontal (X/Z) distance from point p to the segment from a to b, ignoring
        /// height.
        /// </summary>
        internal static float SegDist(float ax, float az, float bx, float bz, float px, float pz)
        {
            float dx = bx - ax;
            float dz = bz - az;
            float len2 = dx * dx + dz * dz;
            // The point is projected onto the segment. When the segment is shorter than about
            // 0.001 the projection is skipped, which avoids dividing by near zero and measures to
            // a instead.
            float t = len2 > 1e-6f
                ? ((px - ax) * dx + (pz - az) * dz) / len2
                : 0f;
            // Clamping t to [0, 1] measures to the nearest endpoint when the projection falls past
            // either end. For a (0,0), b (10,0) and p (15,3), t is 1.5 and becomes 1, so the
            // distance is √34 ≈ 5.83.
            t = Math.Max(0f, Math.Min(1f, t));
            float ex = ax + t * dx - px;
            float ez = az + t * dz - pz;
            return (float)Math.Sqrt(ex * ex + ez * ez);
        }

        /// <summary>Deterministyczny model trąby: szersza i wyższa ku górze, obracana w czasie.</summary>
        internal static void AirBand(int i, int n, float time, float spinDeg,
            out float x, out float y, out float z)
        {
            // Clamping n to at least 2 keeps the division by n - 1 valid, and clamping i keeps v
            // within [0, 1].
            if (n < 2)
                n = 2;
            if (i < 0)
                i = 0;
            if (i > n - 1)
                i = n - 1;
            float v = i / (float)(n - 1);
            // The radius grows linearly from 0.22 at the bottom band to 0.84 at the top band.
            float R = MagiaZywiolaki970Rules.AirStormG + v * 0.62f;
            y = 0.3f + v * 1.7f;                         // 0,3 m – 2,0 m ponad rdzeń
            // The angle combines a 240° twist along the height, spin over time and an even offset
            // per band. For n 8 and i 7 at time 0, this gives 240 + 315 = 555°, which is
            // equivalent to 195°.
            float a = (v * 240f + time * spinDeg + i * 360f / n) * Mathf.Deg2Rad;
            x = (float)Math.Cos(a) * R;
            z = (float)Math.Sin(a) * R;
        }

        /// <summary>Samotest trąby bez sieci: kolory, liczba pasm, rosnący promień i dawcy cząstek.</summary>
        internal static bool AirVortexSelfTest(out string detail)
        {
            // Only the first failing description is kept, and r counts all checks so that a pass
            // can report how many ran.
            string bad = null;
            int r = 0;
            Func<bool, string, bool> T = (ok, what) =>
            {
                ++r;
                if (!ok && bad == null)
                    bad = what;
                return false;
            };
            T(MagiaZywiolaki970Rules.AirStormB < MagiaZywiolaki970Rules.AirCoreB,
                "chmury ciemniejsze od rdzenia");
            T(MagiaZywiolaki970Rules.AirBands >= 3, "kilka pasm");

            float ax, ay, az, bx, by, bz;
            AirBand(0, MagiaZywiolaki970Rules.AirBands, 0f, 0f, out ax, out ay, out az);
            AirBand(MagiaZywiolaki970Rules.AirBands - 1, MagiaZywiolaki970Rules.AirBands, 0f, 0f,
                out bx, out by, out bz);
            float r0 = (float)Math.Sqrt(ax * ax + az * az);
            float r1 = (float)Math.Sqrt(bx * bx + bz * bz);
            // With the current constants, the bottom band sits at height 0.3 with radius 0.22 and
            // the top at 2.0 with radius 0.84. The test requires a height gain above 1 m and a
            // radius gain above 0.3.
            T(by > ay + 1f && r1 > r0 + 0.3f, "trąba szersza u góry");
            T(MagiaZywiolaki970Rules.AirCloudDonors != null
                && MagiaZywiolaki970Rules.AirCloudDonors.Length >= 3, "dawcy cząsteczek z gry");
            // On success detail reads "4 sprawdzeń" with the current checks; otherwise it holds
            // the first failing description.
            detail = bad ?? r + " sprawdzeń";
            return bad == null;
        }

        // --- Powietrze: 0–6 m, 12 wyładowań w 4 s, co trzecie w cel.
        internal static bool AirInRange(float dist)
        {
            // The range includes both ends, so 0 m and 6 m are in range and 6.01 m is not.
            return dist >= MagiaZywiolaki970Rules.AirMinR && dist <= MagiaZywiolaki970Rules.AirMaxR;
        }

        internal static int AirStrikeCount()
        {
            // The literal 4 seconds equals AirStormSec, and 4 divided by one third of a second
            // rounds to 12.
            return (int)Math.Round(4.0 / MagiaZywiolaki970Rules.AirStrikeEvery);
        }

        internal static int AirStrikesDue(float t, int count)
        {
            if (count <= 0 || float.IsNaN(t) || t < 0f)
                return 0;
            // Counts the strike slots started by time t, with the first strike at t 0. At t 0.34
            // two strikes are due. The small epsilon keeps a quotient that lands just under a
            // whole number from losing a slot. At t 4 the slot is 13, which is capped to the
            // count.
            double slot = Math.Floor(t / MagiaZywiolaki970Rules.AirStrikeEvery + 0.0001) + 1.0;
            return slot >= count ? count : (int)slot;
        }

        internal static bool StrikeOnTarget(int i)
        {
            // Indices 0, 3, 6 and 9 are aimed at the target, so with 12 strikes four are aimed and
            // the rest land elsewhere.
            return i % 3 == 0;
        }

        internal static float ExhaustDrainPerSec()
        {
            // Evaluates to the constant 3600 / 1440 = 2.5.
            return 3600f / (24f * 60f);
        }

        // --- Powietrze: miernik przenoszenia, stopnie.
        internal static float LiftAngle(int i, int n, float t)
        {
            // Each of n markers starts 360/n apart and all turn by 90° per unit of t. For i 2, n 6
            // and t 1, the angle is 120 + 90 = 210. The result is not wrapped to 360, and n below
            // 1 drops the spacing term.
            return (n < 1 ? 0f : i * 360f / n) + t * 90f;
        }

        // --- Ziemia: wzrost, rozmiary, ataki, ruda.
        internal static float EarthScale(float grow)
        {
            // NaN is treated as no growth, and the value is then clamped to [0, 1]. Growth 0.5
            // gives scale 1.7.
            if (float.IsNaN(grow))
                grow = 0f;
            grow = Math.Max(0f, Math.Min(1f, grow));
            return MagiaZywiolaki970Rules.EarthScaleSmall
                + (MagiaZywiolaki970Rules.EarthScaleBig - MagiaZywiolaki970Rules.EarthScaleSmall) * grow;
        }

        internal static int EarthStones(float grow)
        {
            if (float.IsNaN(grow))
                grow = 0f;
            grow = Math.Max(0f, Math.Min(1f, grow));
            // This adds a rounded share of the 29 extra stones. Growth 0.5 gives 14.5, which
            // rounds to even as 14, for 25 stones. Growth 1 gives 40.
            return MagiaZywiolaki970Rules.EarthStonesSmall
                + (int)Math.Round((MagiaZywiolaki970Rules.EarthStonesBig - MagiaZywiolaki970Rules.EarthStonesSmall) * grow);
        }

        // =============================================================
        // Samotest.
        // =============================================================

        internal static bool CatalogOk(out string why)
        {
            // Checks run in a fixed order and stop at the first failure. why gets a short tag plus
            // the offending name, and stays null on success.
            why = null;
            if (All.Length != 4)
            {
                why = "liczba";
                return false;
            }
            // One set holds both creature and loot prefab names, so a name reused anywhere, even a
            // creature prefab equal to another entry's drop, fails.
            HashSet<string> names = new HashSet<string>();
            for (int i = 0; i < All.Length; ++i)
            {
                Spec s = All[i];
                if ((int)s.Kind != i)
                {
                    why = "kolejność " + s.Prefab;
                    return false;
                }
                if (!names.Add(s.Prefab) || !names.Add(s.DropPrefab))
                {
                    why = "prefab " + s.Prefab;
                    return false;
                }
                if (!s.Prefab.StartsWith("MagiaRuniczna_")
                    || !s.DropPrefab.StartsWith("MagiaRuniczna_"))
                {
                    why = "nazwa " + s.Prefab;
                    return false;
                }
                if (string.IsNullOrEmpty(s.Pl) || string.IsNullOrEmpty(s.En)
                    || string.IsNullOrEmpty(s.DropPl) || string.IsNullOrEmpty(s.DropEn))
                {
                    why = "teksty " + s.Prefab;
                    return false;
                }
                if (s.Hp <= 0f || s.HpBig < s.Hp)
                {
                    why = "HP " + s.Prefab;
                    return false;
                }
                Drop[] d = Drops(s.Kind);
                // Each loot table needs at least two lines and must begin with the creature's own
                // drop at certain chance.
                if (d.Length < 2 || d[0].Item != s.DropPrefab || d[0].Chance < 1f)
                {
                    why = "łup " + s.Prefab;
                    return false;
                }
                foreach (Drop x in d)
                    if (x.Min < 1 || x.Max < x.Min || x.Chance <= 0f || x.Chance > 1f)
                    {
                        why = "łup " + x.Item;
                        return false;
                    }
            }
            // Duplicate kinds in Wild are allowed, but the count of distinct kinds must still
            // reach four.
            HashSet<int> seenKinds = new HashSet<int>();
            foreach (WildSpawn w in Wild)
            {
                seenKinds.Add((int)w.Kind);
                if (w.Chance <= 0f || w.Chance > 20f || w.Interval < 600f || w.Max < 1
                    || w.Max > 2 || w.GroupMin < 1 || w.GroupMax < w.GroupMin)
                {
                    why = "spawn " + w.Name;
                    return false;
                }
            }
            if (seenKinds.Count != KindCount)
            {
                why = "spawny dla wszystkich";
                return false;
            }
            HashSet<int> wk = new HashSet<int>();
            foreach (WellCost c in Well)
            {
                // Adding to wk fails on a repeated kind, so each kind must have exactly one well
                // cost.
                if (!wk.Add((int)c.Kind) || string.IsNullOrEmpty(c.Boss) || c.N1 < 1 || c.N2 < 1)
                {
                    why = "studnia " + c.Id;
                    return false;
                }
            }
            if (wk.Count != KindCount)
            {
                why = "studnia dla wszystkich";
                return false;
            }
            return true;
        }
    }
}
