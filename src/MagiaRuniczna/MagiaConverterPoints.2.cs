/*
 * Holds the pure rules of a converter that turns deposited items into Esencja. Item facts arrive
 * as an Info record, and a points table parsed from a comma-separated text supplies per-prefab
 * values. PointsPerPiece values one piece, StackPoints multiplies it by the stack size, and
 * Convert adds those points to a stored remainder and divides out whole Esencji. Stacks then
 * splits that count into stack-sized parts. RefuseReason and AcceptRule build Polish message text
 * from the same rules, and SelfTest runs the rules against fixed cases and reports which ones
 * failed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 561-564: the Esencja converter. Pure rules and helpers, no game objects.
    /// Deposited items add points by value, Esencja is formed from the points counter,
    /// whole Esencji are counted out and the remainder is kept for the next one.
    /// </summary>
    internal static class MagiaConverterPoints
    {
        // 561: how many points make one Esencja.
        internal const string PerEssenceKey = "PrzetwornikPunktyNaEsencjeV1";
        /// <summary>
        /// Default, lower bound and upper bound for points per Esencja; ClampPerEssence and Convert
        /// force any configured value into 10..10000, so the divisor is never zero.
        /// </summary>
        internal const int PerEssenceDefault = 100;
        internal const int PerEssenceMin = 10;
        internal const int PerEssenceMax = 10000;

        // 562: points of a base material, one table item for the whole stack.
        internal const string TableKey = "PrzetwornikTabelaPunktowV1";

        // 563: every quality level of equipment is worth a fixed number of points.
        internal const string GearKey = "PrzetwornikBronPunktyZaJakoscV1";
        /// <summary>
        /// Gear points per quality level; ClampGear keeps them in 0..1000, so 0 turns equipment off
        /// without going negative.
        /// </summary>
        internal const int GearDefault = 10;
        internal const int GearMin = 0;
        internal const int GearMax = 1000;

        // 564: food is off by default.
        internal const string FoodKey = "PrzetwornikJedzenieV1";
        internal const bool FoodDefault = false;
        /// <summary>
        /// Fixed values for trophies and allowed food; MaxStackPoints is both the highest points
        /// value a table entry may hold and the cap on a gear piece's value.
        /// </summary>
        internal const int TrophyPoints = 25;
        internal const int FoodPoints = 2;
        /// <summary>
        /// 100,000,000 points, which still fits in an int; stack totals are computed in long
        /// because this value times a stack size can exceed int.
        /// </summary>
        internal const int MaxStackPoints = 100000000;

        // Comma separated prefab:points pairs: base materials 1..60, meat and fish 2.
        internal const string TableDefault = "" +
            // 1 point, common resources and basic materials
            "Stone:1,Wood:1,FineWood:1,RoundLog:1,ElderBark:1,YggdrasilWood:1,Blackwood:1,Flint:1,Coal:1,Resin:1," +
            "Root:1,Feathers:1,LeatherScraps:1,BoneFragments:1,DeerHide:1," +
            // 4 points, mid tier resources
            "CopperOre:4,Copper:4,TinOre:4,Tin:4,Bronze:4,IronScrap:4,Chitin:4,Ooze:4,Guck:4,TrollHide:4,WolfPelt:4," +
            // 10-40 points, metals, crystal, surtling core, amber and ruby
            "Iron:20,Silver:20,BlackMetal:20,Crystal:20,SurtlingCore:20,Amber:10,AmberPearl:20,Ruby:40," +
            // 60 points, silver necklace
            "SilverNecklace:60," +
            // 2 points, raw meat
            "RawMeat:2,DeerMeat:2,NeckTail:2,WolfMeat:2,LoxMeat:2,HareMeat:2,ChickenMeat:2,SerpentMeat:2," +
            // 2 points, fish
            "Fish1:2,Fish2:2,Fish3:2,Fish4_cave:2,Fish5:2,Fish6:2,Fish7:2,Fish8:2,Fish9:2,Fish10:2,Fish11:2,Fish12:2";

        /// <summary>
        /// Clamps to the inclusive range: 1 gives 10, 99999 gives 10000, and in-range values pass
        /// through unchanged.
        /// </summary>
        internal static int ClampPerEssence(int v) => v < PerEssenceMin ? PerEssenceMin : (v > PerEssenceMax ? PerEssenceMax : v);
        internal static int ClampGear(int v) => v < GearMin ? GearMin : (v > GearMax ? GearMax : v);

        /// <summary>
        /// Parses "Prefab:points" pairs. A pair without a name or a valid points value
        /// is skipped. Duplicates overwrite, last one wins.
        /// An empty or fully broken value falls back to the default table.
        /// </summary>
        internal static Dictionary<string, int> ParseTable(string text)
        {
            // Falls back only when nothing parsed, so a table with even one valid entry, including
            // a 0 entry, is used as given. The text != TableDefault test keeps the default from
            // being parsed a second time when it was the input.
            var d = Parse(text);
            if (d.Count == 0 && text != TableDefault)
                d = Parse(TableDefault);
            return d;
        }

        private static Dictionary<string, int> Parse(string text)
        {
            // Ordinal comparison makes prefab lookups case-sensitive, so "stone" does not match
            // "Stone".
            var d = new Dictionary<string, int>(System.StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
                return d;
            string[] pairs = text.Split(',');
            for (int i = 0; i < pairs.Length; i++)
            {
                string p = pairs[i];
                // The split is at the first colon only, so "A:1:2" leaves "1:2" as the value,
                // which fails to parse, and the pair is skipped.
                int colon = p.IndexOf(':');
                // A result of -1 means there is no colon and 0 means the name is empty, so both
                // are skipped before Substring is called.
                if (colon <= 0)
                    continue;
                string name = p.Substring(0, colon).Trim();
                string val = p.Substring(colon + 1).Trim();
                int pts;
                // Invariant culture with NumberStyles.Integer accepts a sign and surrounding
                // spaces. A value too large for int, such as 99999999999, fails TryParse and the
                // pair is dropped.
                if (name.Length == 0 || !int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out pts))
                    continue;
                // Negative values and values over MaxStackPoints are dropped, while 0 is kept so
                // that a listed item can be explicitly worth nothing.
                if (pts < 0 || pts > MaxStackPoints)
                    continue;
                // The indexer overwrites, so a later duplicate name replaces the earlier value.
                d[name] = pts;
            }
            return d;
        }

        /// <summary>
        /// Names the Esencja converter never takes: runes, the mod's own items
        /// (except jewelry) and coins.
        /// </summary>
        internal static bool NameExcluded(string prefab)
        {
            // Null or empty names are not excluded here; PointsPerPiece then skips the table
            // lookup for them and decides by the item's flags.
            if (string.IsNullOrEmpty(prefab))
                return false;
            // Jewelry is checked first because its names share the MagiaRuniczna_ prefix; without
            // this check they would be excluded along with the mod's other items.
            if (IsJewelryPrefab(prefab))
                return false;
            return prefab.StartsWith("RuneOf", System.StringComparison.Ordinal)
                || prefab.StartsWith("MagiaRuniczna_", System.StringComparison.Ordinal)
                || prefab == "Coins";
        }

        /// <summary>
        /// Exact ordinal matches against a fixed list of five names; any other MagiaRuniczna_ name,
        /// such as the Esencja, is not jewelry.
        /// </summary>
        internal static bool IsJewelryPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                return false;
            // Amulets and rings added by this mod.
            if (prefab == "MagiaRuniczna_Amulet" || prefab == "MagiaRuniczna_Wisior")
                return true;
            if (prefab == "MagiaRuniczna_PierscienCzarny" || prefab == "MagiaRuniczna_PierscienBraz")
                return true;
            if (prefab == "MagiaRuniczna_NaszyjnikZelazo")
                return true;
            return false;
        }

        /// <summary>624: trinkets worth gear points.</summary>
        internal static bool IsSpecialTrinket(string prefab)
        {
            // Only these three exact names qualify; PointsPerPiece values them like gear even when
            // the Gear flag is not set.
            if (string.IsNullOrEmpty(prefab))
                return false;
            return prefab == "Wishbone" || prefab == "CryptKey" || prefab == "Demister";
        }

        /// <summary>
        /// The table by prefab, then trophies (25), all other gear and special trinkets
        /// (points per quality level times quality), then food (2) only when allowed.
        /// Excluded, quest, boss items, runes and Esencja are 0.
        /// </summary>
        internal static int PointsPerPiece(Info i, Dictionary<string, int> table, int gearPerQuality, bool foodAllowed)
        {
            // Boss is checked before Trophy, so a boss trophy scores 0 even though it also carries
            // the Trophy flag.
            if (i == null || i.Excluded || i.Quest || i.Boss)
                return 0;
            // Name exclusion runs before the table, so a table entry for a rune, the Esencja or
            // Coins never gives points.
            if (NameExcluded(i.Prefab))
                return 0;
            int p;
            // A table hit returns at once, even when its value is 0, so a listed item never falls
            // through to the trophy, gear or food rules. SilverNecklace flagged as gear gets its
            // table 60 instead of the gear value.
            if (table != null && !string.IsNullOrEmpty(i.Prefab) && table.TryGetValue(i.Prefab, out p))
                return p;
            if (i.Trophy)
                return TrophyPoints;
            if (i.Gear || IsSpecialTrinket(i.Prefab))
            {
                // Quality below 1 counts as 1. For example, 7 points per quality at quality 3
                // gives 21, and quality 0 at 10 points gives 10.
                long v = (long)ClampGear(gearPerQuality) * System.Math.Max(1, i.Quality);
                // Caps the product at MaxStackPoints before narrowing back to int.
                return v > MaxStackPoints ? MaxStackPoints : (int)v;
            }
            // Food scores only when the setting allows it; otherwise the item falls through to 0.
            if (i.Food && foodAllowed)
                return FoodPoints;
            return 0;
        }

        /// <summary>Plain Polish reason for the messages; null when the item is accepted.</summary>
        internal static string RefuseReason(Info i, Dictionary<string, int> table, int gearPerQuality, bool foodAllowed)
        {
            if (i == null)
                return "nieznany przedmiot";
            // Any positive value means the item is accepted, so the checks below run only for
            // pieces worth 0 and pick the first matching cause.
            if (PointsPerPiece(i, table, gearPerQuality, foodAllowed) > 0)
                return null;
            // Coins get their own message; every other excluded or name-excluded item shares one
            // message.
            if (i.Excluded || NameExcluded(i.Prefab))
                return i.Prefab == "Coins"
                    ? "monety się nie przetwarza"
                    : "run, Esencji i innych przedmiotów moda (poza biżuterią) się nie przetwarza";
            if (i.Boss)
                return "trofea i przedmioty bossów się nie przetwarza";
            if (i.Quest)
                return "przedmiotów zadaniowych się nie przetwarza";
            // Reached only for food with no points, which means food is turned off or the food
            // item has a 0 table entry; in either case this message comes before the table
            // message.
            if (i.Food)
                return "jedzenie jest wyłączone w ustawieniach serwera";
            int p;
            // Repeats the lookup to separate an explicit 0 entry from a name that is missing from
            // the table.
            if (table != null && !string.IsNullOrEmpty(i.Prefab) && table.TryGetValue(i.Prefab, out p) && p <= 0)
                return "w tabeli punktów ma 0";
            // A gear item reaches this message only when the gear points are clamped to 0.
            if (i.Gear)
                return "wyposażenie ma 0 punktów w ustawieniach";
            return "tego przedmiotu nie ma w tabeli punktów";
        }

        /// <summary>
        /// Builds the acceptance text from clamped settings, so it shows the values the rules
        /// actually use. The 1–60 range is fixed text and does not come from the table.
        /// </summary>
        internal static string AcceptRule(int gearPerQuality, bool foodAllowed, int perEssence)
        {
            return "Przyjmuje: surowce z tabeli (1–60 pkt), trofea zwykłych stworzeń ("
                + TrophyPoints + " pkt), broń, tarcze, zbroje, narzędzia, naszyjniki i pierścienie ("
                + ClampGear(gearPerQuality) + " pkt × jakość; także zaklęte, Wishbone, CryptKey, Demister i amulety Magii – niszczone na punkty)"
                + (foodAllowed ? ", jedzenie (" + FoodPoints + " pkt)" : "")
                + ". Nie przyjmuje: run z ręki, Esencji, innych przedmiotów moda, trofeów bossów, przedmiotów zadaniowych i monet"
                + (foodAllowed ? "" : " ani jedzenia")
                + ". " + ClampPerEssence(perEssence) + " pkt = 1 Esencja.";
        }

        /// <summary>Points of a stack: points per piece times the stack size.</summary>
        internal static long StackPoints(int perPiece, int stack)
        {
            // Zero or negative inputs give 0 rather than a negative total.
            if (perPiece <= 0 || stack <= 0)
                return 0L;
            // Casting the stack to long before multiplying keeps large totals exact:
            // MaxStackPoints times 200 is 20,000,000,000.
            return perPiece * (long)stack;
        }

        /// <summary>
        /// Whole Esencji are divided out of the points counter, the rest stays as the
        /// remainder for the next ones (100 points is 1, 50 points is 0 with 50 left).
        /// </summary>
        internal static void Convert(long storedRemainder, long newPoints, int perEssence, out long essence, out long remainder)
        {
            // The divisor is clamped first, so a configured 5 divides by 10 and 1000 points give
            // 100 Esencji.
            perEssence = ClampPerEssence(perEssence);
            // A stored remainder is repaired before use: a negative value becomes 0 and a value at
            // or above the divisor is reduced by modulo, so 150 becomes 50 and yields no extra
            // Esencja.
            if (storedRemainder < 0 || storedRemainder >= perEssence)
                storedRemainder = storedRemainder < 0 ? 0 : storedRemainder % perEssence;
            if (newPoints < 0)
                newPoints = 0;
            // Worked example: remainder 20 plus 120 new points makes 140, which is 1 Esencja with
            // 40 left for the next deposit.
            long total = storedRemainder + newPoints;
            essence = total / perEssence;
            remainder = total % perEssence;
        }

        /// <summary>Splits Esencja into stacks of at most the given stack size.</summary>
        internal static List<int> Stacks(long essence, int maxStack)
        {
            var lst = new List<int>();
            // A max stack below 1 is treated as 1, so 7 Esencji with a max of 0 give seven stacks
            // of 1.
            if (maxStack < 1)
                maxStack = 1;
            // The loop stops after 100000 stacks even if some essence is still left.
            while (essence > 0 && lst.Count < 100000)
            {
                // Full stacks come first and the leftover goes last, so 120 with a max of 50 gives
                // 50, 50 and 20.
                int part = essence > maxStack ? maxStack : (int)essence;
                lst.Add(part);
                essence -= part;
            }
            return lst;
        }

        internal static bool SelfTest(out string detail)
        {
            var sb = new StringBuilder();
            bool ok = true;
            // Each failed check clears ok and appends its label, and all checks still run, so the
            // detail lists every failing case and not just the first.
            System.Action<bool, string> chk = (c, w) => { if (!c) { ok = false; sb.Append(w).Append("; "); } };
            var t = ParseTable(TableDefault);
            chk(t.Count >= 50 && t["Stone"] == 1 && t["Copper"] == 4 && t["Iron"] == 20 && t["Ruby"] == 40
                && t["AmberPearl"] == 20 && t["Amber"] == 10 && t["SilverNecklace"] == 60 && t["RawMeat"] == 2
                && t["SurtlingCore"] == 20, "tabela domyślna");
            // An empty text and a text where every pair is broken both fall back to the default
            // table, so their counts match it.
            chk(ParseTable("").Count == t.Count && ParseTable("zle,:3,x:y,:").Count == t.Count, "tabela zapasowa");
            // Expects only A and B to survive: B's spaces are trimmed, C is negative and D
            // overflows int.
            var u = ParseTable("A:3, B : 0 ,C:-1,D:99999999999");
            chk(u.Count == 2 && u["A"] == 3 && u["B"] == 0, "tabela własna");
            var stone = new Info { Prefab = "Stone" };
            chk(PointsPerPiece(stone, t, 10, false) == 1
                && PointsPerPiece(new Info { Prefab = "Iron" }, t, 10, false) == 20
                && PointsPerPiece(new Info { Prefab = "Nieznany" }, t, 10, false) == 0, "tabela");
            chk(PointsPerPiece(new Info { Prefab = "TrophyBoar", Trophy = true }, t, 10, false) == TrophyPoints
                && PointsPerPiece(new Info { Prefab = "TrophyEikthyr", Trophy = true, Boss = true }, t, 10, false) == 0,
                "trofea i bossowie");
            chk(PointsPerPiece(new Info { Prefab = "SwordIron", Gear = true, Quality = 1 }, t, 10, false) == 10
                && PointsPerPiece(new Info { Prefab = "SwordIron", Gear = true, Quality = 4 }, t, 10, false) == 40
                && PointsPerPiece(new Info { Prefab = "SwordIron", Gear = true, Quality = 0 }, t, 10, false) == 10
                && PointsPerPiece(new Info { Prefab = "SwordIron", Gear = true, Quality = 3 }, t, 7, false) == 21,
                "wyposażenie 10 × jakość");
            chk(PointsPerPiece(new Info { Prefab = "Honey", Food = true }, t, 10, false) == 0
                && PointsPerPiece(new Info { Prefab = "Honey", Food = true }, t, 10, true) == FoodPoints,
                "jedzenie tylko z kluczem");
            chk(PointsPerPiece(new Info { Prefab = "Stone", Excluded = true }, t, 10, false) == 0
                && PointsPerPiece(new Info { Prefab = "Stone", Quest = true }, t, 10, false) == 0
                && PointsPerPiece(new Info { Prefab = "Stone", Boss = true }, t, 10, false) == 0,
                "wykluczenia (zaklęte, zadaniowe, boss)");
            chk(PointsPerPiece(new Info { Prefab = "RuneOfAnsuz" }, ParseTable("RuneOfAnsuz:50"), 10, false) == 0
                && PointsPerPiece(new Info { Prefab = "MagiaRuniczna_Esencja" }, ParseTable("MagiaRuniczna_Esencja:50"), 10, false) == 0
                && PointsPerPiece(new Info { Prefab = "Coins" }, ParseTable("Coins:5"), 10, false) == 0,
                "runy, Esencja i monety zawsze 0");
            chk(IsJewelryPrefab("MagiaRuniczna_Amulet") && IsJewelryPrefab("MagiaRuniczna_Wisior")
                && IsJewelryPrefab("MagiaRuniczna_PierscienCzarny") && !IsJewelryPrefab("MagiaRuniczna_Esencja")
                && !NameExcluded("MagiaRuniczna_Amulet") && NameExcluded("MagiaRuniczna_Esencja"),
                "623 biżuteria OK, Esencja wykluczona");
            chk(IsSpecialTrinket("Wishbone") && IsSpecialTrinket("CryptKey") && IsSpecialTrinket("Demister")
                && !IsSpecialTrinket("DragonTear") && !IsSpecialTrinket("MeadTasty"),
                "624 Wishbone/CryptKey/Demister");
            chk(PointsPerPiece(new Info { Prefab = "Wishbone" }, t, 10, false) == 10
                && PointsPerPiece(new Info { Prefab = "CryptKey", Gear = true, Quality = 1 }, t, 10, false) == 10
                && PointsPerPiece(new Info { Prefab = "Demister" }, t, 10, false) == 10
                && PointsPerPiece(new Info { Prefab = "DragonTear" }, t, 10, false) == 0,
                "624 punkty trinketów / DragonTear=0");
            chk(PointsPerPiece(new Info { Prefab = "MagiaRuniczna_Amulet", Gear = true, Quality = 1 }, t, 10, false) == 10
                && PointsPerPiece(new Info { Prefab = "SilverNecklace", Gear = true, Quality = 1 }, t, 10, false) == 60,
                "623 amulet/naszyjnik punkty (tabela lub gear)");
            // An empty prefab skips both the table and the name rules, so the gear path gives 10
            // times quality 2, which is 20.
            chk(PointsPerPiece(null, t, 10, false) == 0 && PointsPerPiece(new Info { Prefab = null }, t, 10, false) == 0
                && PointsPerPiece(new Info { Prefab = "", Gear = true, Quality = 2 }, t, 10, false) == 20, "puste dane");
            chk(StackPoints(1, 50) == 50 && StackPoints(20, 50) == 1000 && StackPoints(0, 50) == 0
                && StackPoints(5, 0) == 0 && StackPoints(MaxStackPoints, 200) == 20000000000L, "punkty stosu");
            long ess, rest;
            Convert(0, 100, PerEssenceDefault, out ess, out rest);
            chk(ess == 1 && rest == 0, "100 punktów to 1");
            Convert(0, 50, PerEssenceDefault, out ess, out rest);
            chk(ess == 0 && rest == 50, "50 kamieni: 0 Esencji, reszta 50");
            Convert(50, 50, PerEssenceDefault, out ess, out rest);
            chk(ess == 1 && rest == 0, "reszta dolicza się");
            Convert(20, 120, PerEssenceDefault, out ess, out rest);
            chk(ess == 1 && rest == 40, "reszta 20 + 120 = 1 i 40");
            Convert(0, 400, PerEssenceDefault, out ess, out rest);
            chk(ess == 4 && rest == 0, "10 rubinów = 4");
            Convert(-5, 99, PerEssenceDefault, out ess, out rest);
            chk(ess == 0 && rest == 99, "ujemna reszta traktowana jak 0");
            Convert(150, 0, PerEssenceDefault, out ess, out rest);
            chk(ess == 0 && rest == 50, "zbyt duża reszta (uszkodzona) nie daje zysku ponad modulo");
            Convert(0, -300, PerEssenceDefault, out ess, out rest);
            chk(ess == 0 && rest == 0, "ujemne punkty = 0");
            Convert(0, 1000, 5, out ess, out rest);
            chk(ess == 100 && rest == 0, "podział zawsze przynajmniej przez 10");
            var st = Stacks(120, 50);
            chk(st.Count == 3 && st[0] == 50 && st[1] == 50 && st[2] == 20, "stosy 50+50+20");
            chk(Stacks(0, 50).Count == 0 && Stacks(50, 50).Count == 1 && Stacks(51, 50).Count == 2 && Stacks(7, 0).Count == 7,
                "stosy brzegowe");
            chk(ClampPerEssence(1) == PerEssenceMin && ClampPerEssence(99999) == PerEssenceMax
                && ClampPerEssence(PerEssenceDefault) == PerEssenceDefault && ClampGear(-3) == GearMin && ClampGear(5000) == GearMax,
                "granice kluczy");
            // On success the summary states fixed wording for the gear and divisor rules, while
            // the table size comes from the parsed table; on failure it joins the failed labels.
            detail = ok
                ? ("tabela " + t.Count + " pozycji, trofea " + TrophyPoints + ", wyposażenie 10 × jakość"
                   + ", esencja = punkty / 100 z resztą")
                : sb.ToString();
            return ok;
        }

        /// <summary>
        /// Describes one deposited item as the rules see it. The flags are set by the caller, and
        /// only Prefab and Quality are read directly for values.
        /// </summary>
        internal sealed class Info
        {
            /// <summary>
            /// Prefab defaults to empty and Quality to 1, so an Info built without them scores one
            /// quality level and misses the table.
            /// </summary>
            internal string Prefab = "";
            internal bool Trophy;
            internal bool Boss;
            internal bool Gear;
            internal bool Food;
            internal bool Quest;
            internal bool Excluded;
            internal int Quality = 1;
        }
    }
}
