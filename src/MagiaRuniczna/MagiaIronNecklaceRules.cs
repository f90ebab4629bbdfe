/*
 * Holds constant tables and pure helper functions with no shared mutable state. The iron necklace
 * rules define item kinds, a recipe and a packing of a rune id and a kind into one int. The Isaz
 * rules map runes to ledger ids, tune mining swing speed, damage and area hits, and check those
 * numbers in a self-test. Target rules normalise prefab names, sort them into ancient metal, ice
 * or giant rock groups, and build the rejection reason and log line.
 */
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaIronNecklaceRules
    {
        internal const int KindAmulet = 0;
        internal const int KindPendant = 1;
        internal const int KindEnchanted = 2;
        internal const int Kind = 3;
        internal const int KindMax = Kind;
        internal const float Capacity = 200f;
        internal const string PrefabName = "MagiaRuniczna_NaszyjnikZelazo";
        internal const string Token = "$item_magiaruniczna_naszyjnik_zelazo";
        internal const string Key = "NaszyjnikZelazoV1";
        internal const bool KeyDefault = true;
        internal const string ResMesh = "MagiaRuniczna.Naszyjnik.mesh";
        internal const string ResAlbedo = "MagiaRuniczna.Naszyjnik.albedo.png";
        internal const string ResEmis = "MagiaRuniczna.Naszyjnik.emisja.png";
        internal const string ResIcon = "MagiaRuniczna.Naszyjnik.icon.png";
        internal const float ModelHeight = 0.07f;
        internal static readonly string[] RecipeNames = new[] { "Iron", "SurtlingCore", "Crystal" };
        internal static readonly int[] RecipeAmounts = new[] { 3, 1, 2 };

        /// <summary>
        /// Pairs each name with the amount at the same index into a new list on every call.
        /// RecipeAmounts must be at least as long as RecipeNames, or the loop throws.
        /// </summary>
        internal static List<KeyValuePair<string, int>> Recipe()
        {
            var a = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < RecipeNames.Length; i++)
            { a.Add(new KeyValuePair<string, int>(RecipeNames[i], RecipeAmounts[i])); }
            return a;
        }

        /// <summary>
        /// Delegates entirely to MagiaRingRules, so the necklace maps raw worn values exactly as
        /// that class does.
        /// </summary>
        internal static int WornKind(int raw)
        { return MagiaRingRules.WornKind(raw); }

        /// <summary>
        /// Keeps the low 16 bits for the rune and puts the clamped kind above them. For example,
        /// Pack(0x1234, 2) gives 0x21234, and the two Unpack methods return 0x1234 and 2. Bits of
        /// rune above 16 are dropped.
        /// </summary>
        internal static int Pack(int rune, int kind)
        { return (rune & 0xFFFF) | (Clamp(kind) << 16); }

        internal static int UnpackRune(int v)
        { return v & 0xFFFF; }

        /// <summary>
        /// Reads only three bits above the rune field, so the kind must lie between 0 and 7 to
        /// round-trip.
        /// </summary>
        internal static int UnpackKind(int v)
        { return (v >> 16) & 7; }

        /// <summary>
        /// Negative kinds become KindAmulet and anything above 5 becomes 5. For example, -1 becomes
        /// 0 and 9 becomes 5.
        /// </summary>
        internal static int Clamp(int kind)
        {
            if (kind < KindAmulet) { return KindAmulet; }
            return kind > 5 ? 5 : kind;
        }

        /// <summary>
        /// Amulet and pendant are always craftable, the kind named Kind (3) only when keyOn is set,
        /// and KindEnchanted never.
        /// </summary>
        internal static bool CraftableKind(int kind, bool keyOn)
        {
            return kind == KindAmulet || kind == KindPendant || (kind == Kind && keyOn);
        }
    }

    internal static class MagiaIsazFlowRules
    {
        internal const string StreamId = "strumien:Isaz";
        internal const string DigRune = "IsazKop";

        /// <summary>
        /// Only DigRune maps to the shared stream id, and every other rune gets its own id. For
        /// example, "Foo" becomes "rzut:Foo", and a null rune becomes "rzut:".
        /// </summary>
        internal static string LedgerId(string rune)
        { return rune == DigRune ? StreamId : "rzut:" + rune; }
    }

    internal static class IsazMineRules
    {
        internal const float SwingSpeed = 1.2f;
        internal const float PickMul = 1.3f;
        internal const float AreaRadius = 1.5f;
        internal const float AreaShare = 0.5f;
        internal const int AreaMax = 4;

        /// <summary>
        /// Only speeds in [0.99, SwingSpeed) are raised to SwingSpeed: 1.0 becomes 1.2, while 0.5
        /// and 1.5 stay as they are. NaN and any false condition return cur unchanged.
        /// </summary>
        internal static float AnimSpeed(bool on, bool attacking, bool pickaxe, bool paused, float cur)
        {
            if (!on || !attacking || !pickaxe || paused || float.IsNaN(cur)) { return cur; }
            if (cur >= 0.99f && cur < SwingSpeed) { return SwingSpeed; }
            return cur;
        }

        /// <summary>
        /// Returns PickMul only for a pickaxe with positive damage, so a hit of 20 becomes 26. NaN
        /// or non-positive damage gives 1.
        /// </summary>
        internal static float DamageMul(bool on, bool pickaxe, float pickDamage)
        {
            if (!on || !pickaxe || pickDamage <= 0f || float.IsNaN(pickDamage)) { return 1f; }
            return PickMul;
        }

        /// <summary>
        /// Compares squared distance with the squared radius (2.25), which avoids a square root.
        /// The already count caps extra hits at AreaMax, and a negative input is rejected.
        /// </summary>
        internal static bool Extra(float sqrDist, int already)
        {
            return already < AreaMax && sqrDist >= 0f && sqrDist <= AreaRadius * AreaRadius;
        }

        /// <summary>
        /// Tests boundary cases group by group and puts the name of the first failing group in
        /// detail. On success it gives a readable summary instead.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (AnimSpeed(true, true, true, false, 1f) != SwingSpeed
                || AnimSpeed(false, true, true, false, 1f) != 1f
                || AnimSpeed(true, false, true, false, 1f) != 1f
                || AnimSpeed(true, true, false, false, 1f) != 1f
                || AnimSpeed(true, true, true, true, 0.0001f) != 0.0001f
                || AnimSpeed(true, true, true, false, 0.5f) != 0.5f
                || AnimSpeed(true, true, true, false, 1.5f) != 1.5f)
            { detail = "zamach"; return false; }
            if (System.Math.Abs(DamageMul(true, true, 20f) * 20f - 26f) > 0.01f ||
                DamageMul(true, false, 20f) != 1f || DamageMul(false, true, 20f) != 1f ||
                DamageMul(true, true, 0f) != 1f)
            { detail = "obrażenia"; return false; }
            // 2.25 is exactly the squared radius and must pass, while 2.26 must fail, which pins
            // the inclusive bound.
            if (!Extra(1f, 0) || !Extra(2.25f, 3) || Extra(2.26f, 0) ||
                Extra(1f, 4) || Extra(-1f, 0))
            { detail = "obszar"; return false; }
            detail = "zamach ×1,2, kilof +30%, żyła: kawałki w 1,5 m po 50%, najwyżej 4";
            return true;
        }
    }

    internal static class MagiaIsazTargetRules
    {
        internal const string DestructionSuffix = "_destruction";

        private static readonly string[] AncientNames = new[]
        { "giant_sword1", "giant_sword2", "giant_helmet1", "giant_helmet2" };

        private static readonly string[] GiantRockNames = new[]
        { "giant_brain", "giant_skull", "giant_ribs", "giant_arm" };

        /// <summary>
        /// Cuts everything from the first '(' onward, then trims and lowercases. For example,
        /// "Giant_Sword1(Clone) " becomes "giant_sword1".
        /// </summary>
        internal static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return ""; }
            int p = name.IndexOf('(');
            if (p >= 0) { name = name.Substring(0, p); }
            return name.Trim().ToLowerInvariant();
        }

        internal static bool IsAncientMetalPrefab(string prefab)
        {
            string n = CleanName(prefab);
            if (n.Length == 0) { return false; }
            // Strips a single trailing "_destruction", so the destroyed variant matches the same
            // exact name in the list.
            if (n.EndsWith(DestructionSuffix, System.StringComparison.Ordinal))
            { n = n.Substring(0, n.Length - DestructionSuffix.Length); }
            for (int i = 0; i < AncientNames.Length; i++)
            { if (n == AncientNames[i]) { return true; } }
            return false;
        }

        internal static bool IsIcePrefab(string prefab)
        {
            string n = CleanName(prefab);
            if (n.Length == 0) { return false; }
            return n.StartsWith("blackice", System.StringComparison.Ordinal) ||
                   n.StartsWith("iceshore", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses prefix matching, so any name starting with "cliff_" or with a listed giant name
        /// counts.
        /// </summary>
        internal static bool IsGiantRockPrefab(string prefab)
        {
            string n = CleanName(prefab);
            if (n.Length == 0) { return false; }
            if (n.StartsWith("cliff_", System.StringComparison.Ordinal)) { return true; }
            for (int i = 0; i < GiantRockNames.Length; i++)
            {
                if (n.StartsWith(GiantRockNames[i], System.StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first reason found wins: a missing component (null
        /// or "brak"), then an excluded word, then a disabled ancient key, then the generic reason.
        /// </summary>
        internal static string Reason(string comp, string nameLower,
                                      IList<string> excludes, bool ancientKeyOn, bool ancientPrefab)
        {
            if (comp == null || comp == "brak")
            { return "brak komponentu skały lub złoża (nie MineRock5, MineRock ani Destructible)"; }
            string nl = nameLower ?? "";
            if (excludes != null)
            {
                for (int i = 0; i < excludes.Count; i++)
                {
                    // The substring test is ordinal, so the name and each exclude word must
                    // already share case.
                    if (nl.IndexOf(excludes[i], System.StringComparison.Ordinal) >= 0)
                    { return "nazwa wykluczona (słowo: " + excludes[i] + ")"; }
                }
            }
            if (ancientPrefab && !ancientKeyOn)
            { return "starożytny metal, ale klucz WiazkaStarozytnyMetalV1 jest wyłączony"; }
            return "nazwa ani nazwa zbiorcza nie wskazuje złoża metalu";
        }

        /// <summary>
        /// Builds one log line with "brak", "?" or "-" for empty parts. The distance always uses a
        /// dot and one decimal, so 3.14 is written as "3.1".
        /// </summary>
        internal static string Line(string comp, string prefab, string hover, string reason,
                                    bool plainRock, float dist)
        {
            return "Isaz: cel odrzucony – typ " + (string.IsNullOrEmpty(comp) ? "brak" : comp) +
                   ", obiekt " + (string.IsNullOrEmpty(prefab) ? "?" : prefab) +
                   ", nazwa zbiorcza " + (string.IsNullOrEmpty(hover) ? "-" : hover) +
                   ", odległość " + dist.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                   " m, powód: " + reason + "; zwykła skała (kilof) " + (plainRock ? "tak" : "nie");
        }
    }
}
