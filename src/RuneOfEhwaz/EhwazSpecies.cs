/*
 * Decides which creatures can be bonded and what a bond costs. TryMatch maps a creature's object
 * name to the first matching entry of Table. That entry gives an EhwazKind with base health, an
 * optional fixed price, a minimum rune level and an immunity flag. LevelAllows gates the kind by
 * rune level and base health. FullPrice scales a base price by the creature's stars, AttemptPrice
 * lowers it by the creature's remaining health, and Reserve takes a quarter of the full price.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfEhwaz
{
    internal static class EhwazSpecies
    {
        /// <summary>
        /// Null, players and bosses fail, and kind stays default whenever false is returned. The
        /// "(Clone)" suffix is removed and the name lowercased before keys are compared, so table
        /// keys must be lowercase.
        /// </summary>
        internal static bool TryMatch(Character ch, out EhwazKind kind)
        {
            kind = default;
            if (ch == null || ch.IsPlayer() || ch.IsBoss()) return false;
            string name = ch.gameObject != null ? ch.gameObject.name : "";
            name = name.Replace("(Clone)", "").ToLowerInvariant();
            for (int i = 0; i < Table.Length; i++)
                if (MagiaBiomeRules.SpeciesMatches(name, Table[i].Key)) { kind = Table[i]; return true; }
            return false;
        }

        internal static int Stars(Character ch)
        {
            // Level 1 gives zero stars, and any level above 3 still gives 2. If GetLevel throws, 0
            // is used.
            try { return Mathf.Clamp(ch.GetLevel() - 1, 0, 2); }
            catch (System.Exception x) { MagiaLog.Site("EhwazSpecies.L74", x); return 0; }
        }

        internal static float StarMul(int stars)
        {
            if (stars >= 2) return 2f;
            if (stars == 1) return 1.5f;
            return 1f;
        }

        internal static float FullPrice(EhwazKind kind, int stars)
        {
            // Without CustomPrice, the base is 20 plus a tenth of base health. A one-star Draugr
            // (100) costs (20 + 10) × 1.5 = 45, and a two-star Deathsquito costs 50 × 2 = 100.
            float baza = kind.CustomPrice > 0f ? kind.CustomPrice : 20f + 0.1f * kind.BaseHealth;
            return baza * StarMul(stars);
        }

        internal static float AttemptPrice(float full, float healthFrac)
        {
            float f = Mathf.Clamp01(healthFrac);
            // Ranges from half price at zero health to full price at full health: a full price of
            // 45 at 40% health costs 45 × 0.7 = 31.5.
            return full * (0.5f + 0.5f * f);
        }

        /// <summary>
        /// Rounded up, so a full price of 45 reserves ceil(11.25) = 12.
        /// </summary>
        internal static float Reserve(float full) { return Mathf.Ceil(0.25f * full); }

        /// <summary>
        /// Immune and MinLevel are checked first. A level-4 rune still cannot take a troll, and a
        /// Deathsquito needs level 3 even though its health of 10 would pass any cap. After those
        /// checks, the base-health caps are 100, 300 and 1000 for levels 1 to 3, and level 4 or
        /// higher has no cap. Levels below 1 use the 100 cap.
        /// </summary>
        internal static bool LevelAllows(int runeLevel, EhwazKind kind)
        {
            if (kind.Immune) return false;
            if (runeLevel < kind.MinLevel) return false;
            if (runeLevel >= 4) return true;
            if (runeLevel >= 3) return kind.BaseHealth <= 1000f;
            if (runeLevel >= 2) return kind.BaseHealth <= 300f;
            return kind.BaseHealth <= 100f;
        }

        internal static string StarText(int stars)
        {
            // Starts with a space, so it can be appended straight after a creature name.
            if (stars >= 2) return " ★★";
            if (stars == 1) return " ★";
            return "";
        }

        /// <summary>
        /// Entries that leave CustomPrice at 0 use the health formula. The troll entry has Immune
        /// set, so it never passes LevelAllows. dverger_mage and dvergermage carry the same values.
        /// </summary>
        private static readonly EhwazKind[] Table =
        {
            // Kolejność specjalna — NAJDŁUŻSZE klucze PIERWSZE (Fuling berserker
            // przed Fuling, seekerbrute przed seeker, charred_twitcher przed
            // charred), bo TryMatch bierze PIERWSZY klucz-podłańcuch: z krótkimi
            // kluczami najpierw elita trafiałaby w wersję bazową (fuling_shaman
            // jako goblin) i dostawała statystyki zwykłego wroga.
            new EhwazKind { Key = "troll",            Name = "Troll",               BaseHealth = 600f,  Immune = true },
            new EhwazKind { Key = "deathsquito",      Name = "Śmierciowad",         BaseHealth = 10f,   CustomPrice = 50f, MinLevel = 3 },
            new EhwazKind { Key = "goblinbrute",      Name = "Fuling berserker",    BaseHealth = 800f,  MinLevel = 3 },
            new EhwazKind { Key = "goblinshaman",     Name = "Fuling szaman",       BaseHealth = 175f,  MinLevel = 2 },
            new EhwazKind { Key = "goblin",           Name = "Fuling",              BaseHealth = 175f,  MinLevel = 2 },
            new EhwazKind { Key = "draugr_elite",     Name = "Draugr elitarny",     BaseHealth = 200f,  MinLevel = 2 },
            new EhwazKind { Key = "draugr",           Name = "Draugr",              BaseHealth = 100f,  MinLevel = 1 },
            new EhwazKind { Key = "seekerbrute",      Name = "Żołnierz Poszukiwaczy", BaseHealth = 1500f, MinLevel = 4 },
            new EhwazKind { Key = "seeker",           Name = "Poszukiwacz",         BaseHealth = 200f,  MinLevel = 2 },
            new EhwazKind { Key = "dverger_mage",     Name = "Dvergr mag",          BaseHealth = 350f,  MinLevel = 3 },
            new EhwazKind { Key = "dvergermage",      Name = "Dvergr mag",          BaseHealth = 350f,  MinLevel = 3 },
            new EhwazKind { Key = "dverger",          Name = "Dvergr łotr",         BaseHealth = 350f,  MinLevel = 3 },
            new EhwazKind { Key = "charred_twitcher", Name = "Zwęglony szarpanin",  BaseHealth = 220f,  MinLevel = 2 },
            new EhwazKind { Key = "charred_archer",   Name = "Zwęglony łucznik",    BaseHealth = 200f,  MinLevel = 2 },
            new EhwazKind { Key = "charred_mage",     Name = "Zwęglony czarownik",  BaseHealth = 600f,  MinLevel = 3 },
            new EhwazKind { Key = "charred_melee",    Name = "Zwęglony wojownik",   BaseHealth = 600f,  MinLevel = 3 },
            new EhwazKind { Key = "asksvin",          Name = "Asksvin",             BaseHealth = 800f,  MinLevel = 3 },
            new EhwazKind { Key = "lox",              Name = "Lox",                 BaseHealth = 1000f, MinLevel = 3 },
            new EhwazKind { Key = "gjall",            Name = "Gjall",               BaseHealth = 1500f, MinLevel = 4 },
            new EhwazKind { Key = "fallenvalkyrie",   Name = "Upadła walkiria",     BaseHealth = 1500f, MinLevel = 4 },
            new EhwazKind { Key = "morgen",           Name = "Morgen",              BaseHealth = 1600f, MinLevel = 4 },
            new EhwazKind { Key = "greyling",         Name = "Szarak",              BaseHealth = 20f,   MinLevel = 1 },
            new EhwazKind { Key = "greydwarf_elite",  Name = "Szarłak elitarny",    BaseHealth = 150f,  MinLevel = 2 },
            new EhwazKind { Key = "greydwarf_shaman", Name = "Szaman szarłaków",    BaseHealth = 60f,   MinLevel = 1 },
            new EhwazKind { Key = "greydwarf",        Name = "Szarłak",             BaseHealth = 40f,   MinLevel = 1 },
            new EhwazKind { Key = "skeleton",         Name = "Szkielet",            BaseHealth = 40f,   MinLevel = 1 },
            new EhwazKind { Key = "hatchling",        Name = "Smok",                BaseHealth = 100f,  MinLevel = 1 },
            new EhwazKind { Key = "fenring_cultist",  Name = "Kultysta",            BaseHealth = 200f,  MinLevel = 2 },
            new EhwazKind { Key = "fenring",          Name = "Fenring",             BaseHealth = 300f,  MinLevel = 2 },
            new EhwazKind { Key = "boar",             Name = "Dzik",                BaseHealth = 10f,   MinLevel = 1 },
            new EhwazKind { Key = "neck",             Name = "Nyks",                BaseHealth = 5f,    MinLevel = 1 },
            new EhwazKind { Key = "ulv",              Name = "Ulv",                 BaseHealth = 50f,   MinLevel = 1 },
            new EhwazKind { Key = "wolf",             Name = "Wilk",                BaseHealth = 80f,   MinLevel = 1 },
        };
    }
}
