/*
 * Holds the constants and pure decision helpers for the chaos creature, its essence, loot cores,
 * shrine and the two status effects, with no Unity state. The creature and shrine components read
 * hop timing, ZDO keys, the RPC name, radii and tokens from here. The helpers map random rolls in
 * [0,1) to outcomes and guard against NaN and out-of-range input. SelfTest checks these helpers
 * and tables against fixed inputs and returns the labels of any failed checks.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaChaos4156Rules
    {
        internal const string LogPrefix = "[Chaos 4156] ";
        /// <summary>
        /// PickDamage casts an index to this enum, so the order of its four members is the order of
        /// the outcomes.
        /// </summary>
        internal enum Dmg { Fire, Frost, Lightning, Blunt }
        // Równe szanse 1/4.
        internal static Dmg PickDamage(float roll01)
        {
            // NaN and negative rolls count as 0, which gives Fire. Otherwise the roll is scaled by
            // 4 and truncated: 0.74 becomes 2.96, then 2, which is Lightning. A roll of 1 or more
            // clamps to 3, which is Blunt.
            if (float.IsNaN(roll01) || roll01 < 0f) roll01 = 0f;
            int i = (int)(roll01 * 4f);
            if (i > 3) i = 3;
            return (Dmg)i;
        }

        internal static readonly string[] EssenceBase =
            { "BlackCore", "SurtlingCore" };
        internal static readonly string[] CoreSrc =
            { "BlackCore", "SurtlingCore" };

        internal const string Prefab = "MagiaRuniczna_ZywiolakChaosu";
        internal const string Base = "Ghost";

        internal const string Token = "$mr4156_zywiolakchaosu";
        internal const string Pl = "Żywiołak Chaosu";
        internal const string En = "Chaos Elemental";

        internal const float Hp = 210f;
        internal const float Speed = 4f;
        internal const float RunSpeed = 8f;
        internal const float MeleeDmg = 16f;
        internal const float MeleePush = 25f;
        internal const float MeleeCd = 3f;
        internal const string Faction = "Demon";

        internal const string Essence =
            "MagiaRuniczna_EsencjaChaosu";
        internal const string EssenceToken =
            "$item_mr4156_esencjachaosu";
        internal const string EssencePl = "Esencja Chaosu";
        internal const string EssenceEn = "Chaos Essence";
        internal const string EssenceDescPl =
            "Fioletowo-czarny odprysk Żywiołaka Chaosu. Ofiara dla Kapliczki Chaosu.";
        internal const string EssenceDescEn =
            "A violet-black shard of a Chaos Elemental. An offering for the Chaos Shrine.";

        internal const float CoreR = 0.05f;
        internal const float CoreG = 0.02f;
        internal const float CoreB = 0.08f;
        internal const float GlowR = 0.45f;
        internal const float GlowG = 0.08f;
        internal const float GlowB = 0.75f;
        internal const float LightRange = 5f;
        internal const float LightIntensity = 1.2f;
        internal const float CoreScale = 2.6f;
        internal const float CoreY = 1.1f;

        internal const string ChanceKey = "ZywiolakChaosuSzansaV1";
        internal const float WildChance = 12f;
        /// <summary>
        /// Base interval between hop attempts in seconds; HopJitter spreads it to 10.5–13.5 s.
        /// </summary>
        internal const float HopEvery = 12f;
        internal const float HopMin = 4f;
        internal const float HopMax = 8f;
        internal const float HopJitter = 1.5f;
        /// <summary>
        /// Number of random landing spots tried per hop before giving up.
        /// </summary>
        internal const int HopTries = 14;
        /// <summary>
        /// ZDO keys for the hop phase, its millisecond timestamp and the total hop count; phase
        /// values are FIdle and FHop.
        /// </summary>
        internal const string ZFaza = "mr4156_chaos_faza";
        internal const string ZFazaT = "mr4156_chaos_fazat";
        internal const string ZSkoki = "mr4156_chaos_skoki";
        internal const int FIdle = 0;
        internal const int FHop = 1;
        internal const string RpcHop = "MR4156_ChaosSkok";
        /// <summary>
        /// Distance in metres from either hop endpoint within which the local player receives the
        /// debuff.
        /// </summary>
        internal const float DebuffR = 5f;

        internal const string SeDebuff = "SE_MR4156_Rozstrojenie";
        internal const string SeDebuffToken = "$se_mr4156_rozstrojenie";
        internal const string DebuffPl = "Rozstrojenie";
        internal const string DebuffEn = "Discord";
        internal const string DebuffTipPl =
            "Chaos rozstraja ciało: −20% szybkości, połowa odnowy kondycji.";
        internal const string DebuffTipEn =
            "Chaos unsettles the body: −20% speed, half stamina regeneration.";
        internal const float DebuffSec = 4f;
        internal const float DebuffSpeed = -0.2f;
        internal const float DebuffStaminaRegen = 0.5f;

        // 20% szansy, że przy śmierci wypadnie jeden z rdzeni.
        internal static readonly string[] Cores =
        {
            "MagiaRuniczna_ZarzacyRdzen",
            "MagiaRuniczna_LodoweSerce",
            "MagiaRuniczna_IskraBurzy",
            "MagiaRuniczna_RdzenZiemi"
        };
        /// <summary>
        /// PickCore drops loot only on rolls below this value; SelfTest also passes it to
        /// WardIgnores as a roll that must be ignored.
        /// </summary>
        internal const float CoreDropChance = 0.2f;

        internal const string ShrinePrefab = "MagiaRuniczna_KapliczkaChaosu";
        internal const string ShrineToken = "$piece_mr4156_kapliczkachaosu";
        internal const string ShrinePl = "Kapliczka Chaosu";
        internal const string ShrineEn = "Chaos Shrine";
        internal const string ShrineDescPl =
            "Złóż Esencję Chaosu: Osłona Chaosu na 4 min (25% szansy, że cios w ciebie się rozprasza).";
        internal const string ShrineDescEn =
            "Offer a Chaos Essence: Chaos Ward for 4 min (25% chance that a hit on you dissipates).";
        internal const string ShrineGlb =
            "MagiaRuniczna.Budowle972.kapliczka_air.glb";
        internal static readonly string[] ShrineDonors =
            { "stone_wall_2x1", "stone_wall_1x1" };
        internal static readonly string[] ShrineStoneSrc =
            { "stone_wall_2x1", "stone_wall_1x1", "stone_floor" };
        /// <summary>
        /// Sorts a model material name into a shrine part by prefix; null or anything unmatched
        /// becomes "stone", so "AirStone" counts as stone while "AirRune…" counts as rune.
        /// </summary>
        internal static string ShrinePart(string glbMat)
        {
            string m = glbMat ?? "";
            if (m.StartsWith("AirRune", StringComparison.Ordinal)) return "rune";
            if (m.StartsWith("IskraBurzy", StringComparison.Ordinal)) return "core";
            if (m.StartsWith("Arc", StringComparison.Ordinal)) return "arc";
            return "stone";
        }
        // Koszt: Stone 24, Coal 6, Obsidian 4 + 1 Esencja Chaosu.
        internal struct Cost
        {
            internal string Item; internal int Amount;
            internal Cost(string i, int a) { Item = i; Amount = a; }
        }
        /// <summary>
        /// SelfTest requires one entry for the essence with an amount of exactly 1.
        /// </summary>
        internal static readonly Cost[] ShrineCosts =
        {
            new Cost("Stone", 24), new Cost("Coal", 6), new Cost("Obsidian", 4),
            new Cost(Essence, 1)
        };

        internal const string SeWard = "SE_MR4156_OslonaChaosu";
        internal const string SeWardToken = "$se_mr4156_oslonachaosu";
        internal const string WardPl = "Osłona Chaosu";
        internal const string WardEn = "Chaos Ward";
        internal const string WardTipPl =
            "25% szansy, że cios w ciebie się rozprasza.";
        internal const string WardTipEn =
            "25% chance that a hit on you dissipates.";
        internal const float WardSec = 240f;
        internal const float WardIgnore = 0.25f;
        /// <summary>
        /// Returns true for rolls in [0, 0.25); NaN and negative rolls fail the first comparison
        /// and never ignore a hit.
        /// </summary>
        internal static bool WardIgnores(float roll01)
        { return roll01 >= 0f && roll01 < WardIgnore; }

        // Przycisk = $mr4156_ofiara; brak – $mr4156_brak_esencji.
        internal const string OfferToken = "$mr4156_ofiara";
        internal const string NoEssenceToken = "$mr4156_brak_esencji";

        internal const string WellId = "zyw_chaos";
        internal const string WellBoss = "defeated_goblinking";
        internal const int WellCooldownDays = 4;
        /// <summary>
        /// Removes every "(Clone)" and trims whitespace before comparing the exact name, so
        /// "MagiaRuniczna_ZywiolakChaosu(Clone) " matches.
        /// </summary>
        internal static bool IsChaos(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            return prefab.Replace("(Clone)", "").Trim() == Prefab;
        }

        /// <summary>
        /// Returns -1 for no drop, otherwise an index into Cores. The negated comparison sends NaN
        /// to -1. The pick is scaled by the table length and clamped, so 0.999 × 4 = 3.996 gives 3,
        /// and negative picks give 0.
        /// </summary>
        internal static int PickCore(float roll01, float pick01)
        {
            if (!(roll01 >= 0f) || roll01 >= CoreDropChance) return -1;
            int i = (int)(pick01 * Cores.Length);
            if (i < 0) i = 0;
            if (i >= Cores.Length) i = Cores.Length - 1;
            return i;
        }
        /// <summary>
        /// Runs fixed checks on the helpers: 100 rolls from 0 to 0.99 must reach all four damage
        /// kinds, and a roll of 1 must clamp to Blunt. It returns true when nothing failed, with
        /// why holding the failed labels joined by "; ".
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            var bad = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<Dmg>();
            for (int i = 0; i < 100; i++) seen.Add(PickDamage(i / 100f));
            if (seen.Count != 4 || PickDamage(1f) != Dmg.Blunt
                || (int)PickDamage(float.NaN) != 0) bad.Add("losowy rodzaj obrażeń");
            if (PickCore(0.5f, 0.1f) != -1 || PickCore(0.1f, 0f) != 0
                || PickCore(0.1f, 0.999f) != 3 || PickCore(float.NaN, 0f) != -1)
                bad.Add("rzadki rdzeń");
            if (!WardIgnores(CoreDropChance) || WardIgnores(0.3f))
                bad.Add("osłona");
            if (ShrinePart("AirRune") != "rune" || ShrinePart("IskraBurzy") != "core"
                || ShrinePart("AirStone") != "stone") bad.Add("części kapliczki");
            if (!IsChaos("MagiaRuniczna_ZywiolakChaosu(Clone)")
                || IsChaos("MagiaRuniczna_ZywiolakPowietrza")) bad.Add("rozpoznanie");
            // The loot check expects exactly four cores, which matches the four-way split in
            // PickCore.
            if (Cores.Length != 4) bad.Add("studnia");
            bool keep = false;
            foreach (Cost c in ShrineCosts)
                if (c.Item == Essence && c.Amount == 1) keep = true;
            if (!keep) bad.Add("koszt kapliczki");
            why = string.Join("; ", bad.ToArray());
            return bad.Count == 0;
        }
    }
}
