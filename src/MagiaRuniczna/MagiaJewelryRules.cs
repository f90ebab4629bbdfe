/*
 * Pure static rules for rune jewellery: the carry bonus, how many worn pieces must come off when
 * one more is put on, which duplicate copies to drop, and the layout maths for a jewellery card.
 * The item rules are generic over T and learn everything about an item through caller-supplied
 * delegates, so the same code runs on real items and on the plain strings the self-tests use. No
 * state is shared between methods; each result depends only on its arguments. SelfTest covers
 * carry and excess removal and then chains into the dedupe self-test, while the layout self-tests
 * stand apart.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Czyste reguły biżuterii — bez Unity Player.Instance / OwnerPlayer (722) — roboczoklon ani lokalny gracz.
    /// </summary>
    internal static class MagiaJewelryRules
    {
        /// <summary>
        /// Cap on worn jewels; ExcessToRemove counts the item being kept as one of these slots.
        /// </summary>
        internal const int MaxWorn = 2;
        internal const string KeyEquipOrd = "mr_jewel_eq";

        /// <summary>725 konsolidacja: Eihwaz (pierścień udźwigu) jeden – brak stackowania.</summary>
        internal const float EihwazCarryFlat = 150f;
        /// <summary>760–781 UX: polski tekst limitu ozdób (bez Player.Instance static).</summary>
        internal const string FullMsg = "Możesz nosić najwyżej 2 ozdoby runiczne.";
        internal const string PanelKeyDefault = "I";
        internal const string KeyInstanceId = "mr_jewel_id";
        /// <summary>
        /// The level argument is ignored, so every level gets the same flat bonus.
        /// </summary>
        internal static float EihwazCarry(int level)
        {
            return EihwazCarryFlat;
        }

        /// <summary>725: dwie różne ozdoby sumuj; TA SAMA instancja (id) nie sumuj.</summary>
        internal static float JewelCarrySum(float j1, string id1, float j2, string id2)
        {
            // A null id never counts as a match, so two pieces with null ids are summed rather
            // than treated as one instance.
            if (id1 != null && id1 == id2)
            {
                // Same instance seen twice: only the larger value counts. Example: (50, "a", 100,
                // "a") gives 100, not 150.
                return Math.Max(0f, Math.Max(j1, j2));
            }

            // Negative inputs are floored to zero before adding. Example: (50, "a", 90, "b") gives
            // 140.
            return Math.Max(0f, j1) + Math.Max(0f, j2);
        }
        /// <summary>
        /// 720: tylko za <see cref="MaxWorn"/>; 2 ekwipunek + 1 plecak/skrzynia = 0 usunięć.
        /// Zdejmuj tyle NAJSTARSZYCH <b>EQUIP</b> nadwyżki; plecak/skrzynia nie liczą się do limitu.
        /// </summary>
        internal static List<T> ExcessToRemove<T>(IEnumerable<T> items, T keep,
            Func<T, bool> isJewel, Func<T, bool> isWorn, Func<T, long> ord, Func<T, T, bool> same)
        {
            // An empty result means nothing has to be removed; a null keep or item list also lands
            // here.
            var list = new List<T>();
            if (keep == null || items == null)
            {
                return list;
            }

            var cands = new List<T>();
            foreach (var it in items)
            {
                // Only worn jewels other than keep are candidates; keep itself is not checked with
                // isJewel or isWorn.
                if (it != null && isJewel(it) && isWorn(it) && !same(it, keep))
                {
                    cands.Add(it);
                }
            }

            // The +1 reserves a slot for keep. Example: two worn candidates plus keep gives 3 - 2
            // = 1 removal; one candidate gives 0.
            int toRemove = (cands.Count + 1) - MaxWorn;
            if (toRemove <= 0)
            {
                return list;
            }

            // Ascending by ord, so the lowest (oldest) ord values are removed first.
            cands.Sort((a, b) => ord(a).CompareTo(ord(b)));
            for (int i = 0; i < toRemove && i < cands.Count; i++)
            {
                list.Add(cands[i]);
            }

            return list;
        }

        /// <summary>720 kompat: bez definicji „w ekwipunku” (stare testy) = wszyscy traktowani jak noszeni.</summary>
        internal static List<T> ExcessToRemove<T>(IEnumerable<T> equipped, T keep, Func<T, bool> isJewel, Func<T, long> ord, Func<T, T, bool> same)
        {
            // Every item is treated as worn, so the whole sequence counts toward the limit.
            return ExcessToRemove(equipped, keep, isJewel, (T _) => true, ord, same);
        }

        /// <summary>722: klony tej samej ozdoby (np. resync robocza → Player.Inventory).</summary>
        internal static List<T> DedupeClones<T>(IList<T> items, Func<T, bool> isJewel, Func<T, string> instanceId, Func<T, bool> isWorn, Func<T, T, bool> same,
            Func<T, T, bool> fullMatch) // 740: klon = ten sam id zapisu; 750: fullMatch null = dawne 722 (samo same).
        {
            var drop = new List<T>();
            if (items == null)
            {
                return drop;
            }

            // Keyed by the first copy of each instance id seen, compared ordinally; the stored
            // entry can later be replaced by a worn copy.
            var first = new Dictionary<string, T>(StringComparer.Ordinal);
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it == null || !isJewel(it))
                {
                    continue;
                }

                string id = instanceId(it);
                if (string.IsNullOrEmpty(id))
                {   // 746: brak id = nie ruszamy.
                    continue;
                }

                // The first copy of an id is kept and is never added to the drop list at this
                // point.
                if (!first.TryGetValue(id, out var f))
                {
                    first[id] = it;
                    continue;
                }
                // The same item listed twice is not a clone, so neither copy is dropped.
                if (same(f, it))
                {   // 750: ten sam składnik = nie klon, nie dedupe.
                    continue;
                }

                // When fullMatch is given, a copy whose content differs from the kept one is left
                // alone and the kept entry stays unchanged.
                if (fullMatch != null && !fullMatch(f, it))
                {   // 740: to nie pełen klon — ten sam id, inna treść/szansa.
                    continue;
                }

                // A worn copy wins over an unworn one: the earlier unworn copy is dropped and the
                // worn copy becomes the one kept for later comparisons. In every other case the
                // later copy is dropped.
                if (isWorn(it) && !isWorn(f))
                {
                    drop.Add(f);
                    first[id] = it;
                }
                else
                {
                    drop.Add(it);
                }
            }

            return drop;
        }

        /// <summary>
        /// 753: klony po sekwencji ord (0 = pomijane); noszona kopia ma pierwszeństwo.
        /// </summary>
        internal static List<T> DedupeClonesByOrd753<T>(IList<T> items, Func<T, bool> isJewel, Func<T, long> ord,
            Func<T, bool> isWorn, Func<T, T, bool> same)
        {
            var drop = new List<T>();
            if (items == null) return drop;
            // Same scheme as DedupeClones, but keyed by ord and with no content check, so any two
            // jewels sharing a non-zero ord count as clones.
            var first = new Dictionary<long, T>();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it == null || !isJewel(it)) continue;
                long s = ord(it);
                // Ord 0 is skipped, so items without a sequence number are never dropped.
                if (s == 0L) continue;
                if (!first.TryGetValue(s, out T f))
                {
                    first[s] = it;
                    continue;
                }

                if (same(f, it)) continue;
                if (isWorn(it) && !isWorn(f))
                {
                    drop.Add(f);
                    first[s] = it;
                }
                else
                {
                    drop.Add(it);
                }
            }

            return drop;
        }

        /// <summary>
        /// Forwards to SelfTestDedupe754 and returns its result and detail unchanged.
        /// </summary>
        internal static bool SelfTestDedupe753(out string detail)
        {
            return SelfTestDedupe754(out detail);
        }

        /// <summary>754: selftest deduplikacji po id i po ord.</summary>
        internal static bool SelfTestDedupe754(out string detail)
        {
            // Reads the id between '#' and '@'. With no '#', IndexOf returns -1, so the id starts
            // at index 0: "X@10:worn" yields "X".
            string Id(string s)
            {
                int a = s.IndexOf('#') + 1;
                int b = s.IndexOf('@');
                return b > a ? s.Substring(a, b - a) : "";
            }

            // Reads the number between '@' and ':'; "A#id1@10:worn" gives 10.
            long Ord(string s)
            {
                int a = s.IndexOf('@') + 1;
                int b = s.IndexOf(':');
                return long.Parse(s.Substring(a, b - a));
            }

            bool Worn(string s) => s.EndsWith(":worn");
            // Treats two items as full clones when their first letters match.
            bool Full(string a, string b) => a.Length > 0 && b.Length > 0 && a[0] == b[0];

            detail = "";
            var items = new List<string> { "A#id1@10:worn", "B#id2@20:worn", "A#id1@10:bag", "B#id2@20:bag" };
            // Each id has one worn copy followed by a bag copy with the same first letter, so both
            // bag copies are dropped.
            var r = DedupeClones(items, _ => true, Id, Worn, (a, b) => a == b, Full);
            if (r.Count != 2)
            {
                detail = "id clones expect 2 got " + r.Count;
                return false;
            }

            if (!r.Contains("A#id1@10:bag") || !r.Contains("B#id2@20:bag"))
            {
                detail = "drop bag clones";
                return false;
            }

            var dupWorn = new List<string> { "X@10:worn", "Y@10:bag" };
            // The helper reads ids "X" and "Y" here. They differ, so no copy is dropped.
            r = DedupeClones(dupWorn, _ => true, Id, Worn, (a, b) => a == b, Full);
            if (r.Count != 0)
            {
                detail = "no id must not delete";
                return false;
            }

            // Both strings have ord 10, so by-ord dedupe drops the unworn "Y@10:bag".
            r = DedupeClonesByOrd753(dupWorn, _ => true, Ord, Worn, (a, b) => a == b);
            if (r.Count != 1)
            {
                detail = "753 ord would delete";
                return false;
            }

            // różny id -> oba zostaw
            r = DedupeClones(new List<string> { "A#aaa@10:worn", "A#bbb@10:bag" }, _ => true, Id, Worn, (a, b) => a == b, Full);
            // Ids "aaa" and "bbb" differ, so both copies are kept.
            if (r.Count != 0)
            {
                detail = "different id keep both";
                return false;
            }

            return true;
        }

        /// <summary>795: padding karty skaluje się z k (bez 'sztywne 6px' w kafelku). `clamp(k, 0.85, 1.6)`.</summary>
        internal static float CardPad(float k)
        {
            // Clamps k to [0.85, 1.6] and rounds 14·k. Example: k = 1.33 gives 18.62, which rounds
            // to 19; k = 0.5 gives 12.
            float kk = k < 0.85f ? 0.85f : (k > 1.6f ? 1.6f : k);
            float p = (float)Math.Round(14f * kk);
            return p < 6f ? 6f : p;
        }

        /// <summary>828: wewnętrzna margines tytułu/zawartości — ta sama logika obramowania karty co <see cref="MagiaPasChrome.CardBorderPx"/> + marginesy.</summary>
        internal static float InnerPad(float k)
        {
            // Adds 4·k to the border width that MagiaPasChrome.CardBorderPx returns for the same
            // k.
            return MagiaPasChrome.CardBorderPx(k) + 4f * k;
        }
        /// <summary>833 wielkość tytułu: pierwsza linia karty biżuterii z rodzajem + krótkim stanem.</summary>
        internal static string Title(string label, string kind, string state)
        {
            string l = (label ?? "").Trim();
            // The label counts as custom only if it is non-empty after trimming and differs from
            // kind ignoring case; a null label counts as empty.
            bool custom = l.Length > 0 && !string.Equals(l, kind, StringComparison.OrdinalIgnoreCase);
            return (custom ? l + " · " + kind : kind) + " · " + state;
        }
        /// <summary>846 Value OVERLAP: wiersze pasków mają osobny tekst po prawej, nie nachodzący na pasek.</summary>
        internal static void BarRowRects(float wantY, float innerBottom, float textX, float textW,
            float valW, float k, out UnityEngine.Rect bar, out UnityEngine.Rect label)
        {
            float rowH = 22f * k;
            float barH = 16f * k;
            float gap = 10f * k;
            // Pulls the row up so that it ends at or above innerBottom. Example: wantY 990, bottom
            // 1000, k 1 gives y = 978.
            float y = UnityEngine.Mathf.Min(wantY, innerBottom - rowH);
            // The value column gets between 60·k and 45% of textW.
            valW = UnityEngine.Mathf.Clamp(valW, 60f * k, textW * 0.45f);
            // The bar is centred vertically in the row, 3·k down, and is never narrower than 40·k.
            // Example: textW 400, valW 120, k 1 gives a bar 270 wide.
            bar = new UnityEngine.Rect(textX, y + (rowH - barH) * 0.5f, UnityEngine.Mathf.Max(40f * k, textW - valW - gap), barH);
            // The value label starts one gap to the right of the bar, so the two never overlap
            // horizontally.
            label = new UnityEngine.Rect(bar.xMax + gap, y, valW, rowH);
        }

        /// <summary>833 selftest dla tytułu i pozycji pasków w karcie.</summary>
        internal static bool SelfTest832(out string detail)
        {
            detail = "";
            if (Title("", "Amulet", "działa") != "Amulet · działa") { detail = "pusta nazwa"; return false; }
            if (Title("Pierścień z czarnego metalu", "Pierścień", "działa")
                != "Pierścień z czarnego metalu · Pierścień · działa") { detail = "z nazwą"; return false; }
            UnityEngine.Rect bar, label;
            BarRowRects(100f, 1000f, 0f, 400f, 120f, 1f, out bar, out label);
            // With the first layout the bar ends at x 270 and the label starts at 280; both
            // centres sit at y 111.
            if (bar.xMax > label.x || UnityEngine.Mathf.Abs(bar.center.y - label.center.y) > 0.5f) { detail = "pasek i liczby w jednym wierszu"; return false; }
            BarRowRects(990f, 1000f, 0f, 400f, 120f, 1f, out bar, out label);
            // At wantY 990 the row is pulled up to 978, so the label ends exactly at 1000.
            if (label.yMax > 1000.01f) { detail = "wiersz poza kartą"; return false; }
            return true;
        }

        /// <summary>
        /// 793: pasek z etykietą pod nim, z zapasem CardPad nad dolną krawędzią karty.
        /// </summary>
        internal static void BarLabelRects(float rrYMax, float textX, float textW, float k, out UnityEngine.Rect bar, out UnityEngine.Rect label)
        {
            float cardPad = CardPad(k);
            float barH = 16f * k;
            float gapUnder = 4f * k;
            float labelH = 20f * k;
            float labelGap = 2f * k;
            // The space reserved from the card's bottom edge holds the bar, the gap under it, the
            // label, an extra 2·k and the card padding.
            float labelReserve = cardPad + labelGap + labelH + gapUnder + barH;
            // Example at k = 1.33, pad 19: the reserve is 74.86, so the bar starts at 925.14 on a
            // card ending at 1000.
            bar = new UnityEngine.Rect(textX, rrYMax - labelReserve, textW, barH);
            // The label sits 4·k below the bar, so it ends labelGap + cardPad above the card
            // bottom (978.34 in the example above).
            label = new UnityEngine.Rect(bar.x, bar.yMax + gapUnder, bar.width, labelH);
        }
        /// <summary>794 selftest552 label under rail detect.</summary>
        internal static bool LabelIntersectsCardRail(float labelY, float labelH, float rrYMax, float cardPad)
        {
            float text_bottom = labelY + labelH;
            float card_ii_bottom = rrYMax - cardPad;
            // True when the label's bottom passes the padded inner edge while its top is still
            // above the card's outer bottom.
            return text_bottom > card_ii_bottom && labelY < rrYMax;
        }
        /// <summary>794: 791 layout (gap=k, reserve bez cardPad margin) for intersects @sc=1.33.</summary>
        internal static void BarLabelRects791(float rrYMax, float textX, float textW, float k, out UnityEngine.Rect bar, out UnityEngine.Rect label)
        {
            // The bar is placed a fixed 40·k above the bottom, ignoring card padding. At k = 1.33
            // the label ends at 997.34.
            bar = new UnityEngine.Rect(textX, rrYMax - 40f * k, textW, 16f * k);
            label = new UnityEngine.Rect(bar.x, bar.yMax + 2f * k, bar.width, 20f * k);
        }
        /// <summary>794 selftest: label under rail detected, 793 padding clears.</summary>
        internal static bool SelfTest794LabelClearsRail(out string detail)
        {
            detail = "";
            float pad = CardPad(1.33f);
            UnityEngine.Rect b791, l791;
            BarLabelRects791(1000f, 0f, 100f, 1.33f, out b791, out l791);
            // The label ends at 997.34, past the inner edge at 981, so it must be reported as
            // intersecting.
            if (!LabelIntersectsCardRail(l791.y, l791.height, 1000f, pad))
            {
                detail = "791 layout must intersect Card rail at sc=1.33"; return false;
            }
            UnityEngine.Rect bar, label;
            BarLabelRects(1000f, 0f, 100f, 1.33f, out bar, out label);
            // BarLabelRects ends the label at 978.34, inside the inner edge at 981.
            if (LabelIntersectsCardRail(label.y, label.height, 1000f, pad))
            {
                detail = "794 label still intersects Card rail"; return false;
            }
            // The gap under the bar here is 4·k, which is 5.32 at k = 1.33.
            if (label.y + 0.01f < bar.yMax + 5.1870003f)
            {
                detail = "794 gap under bar too small"; return false;
            }
            // CardPad(1.33) rounds to 19, which this range accepts.
            if (pad < 18f || pad > 20f)
            {
                detail = "CardPad@1.33 expect ~19 got " + pad; return false;
            }
            detail = "791-intersect->794-clear sc=1.33 pad=" + pad.ToString("0");
            return true;
        }

        internal static bool SelfTest(out string detail)
        {
            // Maps "old" to 1 and "mid" to 2; every other string maps to 3.
            Func<string, long> O = s => s == "old" ? 1 : (s == "mid" ? 2 : 3);
            detail = "";
            if (EihwazCarry(1) != EihwazCarryFlat || EihwazCarry(3) != EihwazCarryFlat)
            {
                detail = "EihwazCarry"; return false;
            }

            if (JewelCarrySum(50f, "a", 100f, "a") != 100f) { detail = "stack same"; return false; }
            if (JewelCarrySum(50f, "a", 90f, "b") != 140f) { detail = "stack diff"; return false; }
            var r = ExcessToRemove(new[] { "old", "mid", "new" }, "new", _ => true, O, (a, b) => a == b);
            if (r.Count != 1 || r[0] != "old") { detail = "excess oldest"; return false; }
            // "a" and "b" are both candidates and keep fills the third slot, so one must go.
            r = ExcessToRemove(new[] { "a", "b" }, "c", _ => true, O, (a, b) => a == b);
            if (r.Count != 1) { detail = "excess 2+1"; return false; }
            // Only "eq1" is a worn candidate, so with keep there are exactly two and nothing is
            // removed.
            r = ExcessToRemove(new[] { "eq1", "eq2", "bag" }, "eq2", _ => true, s => s != "bag", O, (a, b) => a == b);
            if (r.Count != 0) { detail = "bag must not strip worn"; return false; }
            if (!SelfTestDedupe753(out detail)) { return false; }
            return true;
        }
    }
}
