/*
 * Builds the text and IMGUI layout for a cost display: item names and icons come from game
 * prefabs, a hint says where each ingredient comes from, and a count shows how many the player has
 * against how many are needed. Each name, icon and creature lookup is cached per prefab, and per
 * language for names, including failed results, so each key is resolved at most once. Costs are
 * laid out as wrapping "chips" by DrawCost. DrawDetailCost first runs DrawCost in non-drawing mode
 * to measure the height, reserves a layout rect of that height, then runs it again to paint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaStudnia963OfferUi
    {
        /// <summary>
        /// Source data for one ingredient. Creature is a prefab name that is resolved to a
        /// localized creature name. The hint and biome fields are display text in Polish and
        /// English, and null fields are skipped by Source.
        /// </summary>
        private struct Src
        {
            internal string Creature;
            internal string HintPl;
            internal string HintEn;
            internal string BiomePl;
            internal string BiomeEn;
        }

        /// <summary>
        /// Keyed by item prefab name with ordinal comparison. Items without an entry get no source
        /// text. Entries with a null Creature show only their hint.
        /// </summary>
        private static readonly Dictionary<string, Src> s_src =
            new Dictionary<string, Src>(StringComparer.Ordinal)
            {
                { "TrophyBoar", S("Boar", "dzik", "boar", "Łąki", "Meadows") },
                { "TrophyNeck", S("Neck", "jaszczurka", "lizard", "Łąki", "Meadows") },
                { "TrophyGreydwarf", S("Greydwarf", "szarobrzes", "greydwarf", "Czarny Las", "Black Forest") },
                { "TrophyGreydwarfBrute", S("Greydwarf_Elite", "brutal", "brute", "Czarny Las", "Black Forest") },
                { "TrophyGreydwarfShaman", S("Greydwarf_Shaman", "szaman", "shaman", "Czarny Las", "Black Forest") },
                { "TrophyFrostTroll", S("Troll", "troll", "troll", "Czarny Las", "Black Forest") },
                { "TrophySkeleton", S("Skeleton", "szkielet", "skeleton", "Bagna", "Swamp") },
                { "TrophyDraugr", S("Draugr", "draugr", "draugr", "Bagna", "Swamp") },
                { "TrophyDraugrElite", S("Draugr_Elite", "elita", "elite", "Bagna", "Swamp") },
                { "TrophyBlob", S("Blob", "blob", "blob", "Bagna", "Swamp") },
                { "TrophyAbomination", S("Abomination", "ohyda", "abomination", "Bagna", "Swamp") },
                { "TrophyWolf", S("Wolf", "wilk", "wolf", "Góry", "Mountains") },
                { "TrophyHatchling", S("Hatchling", "pisklę smoka", "drake", "Góry", "Mountains") },
                { "TrophyFenring", S("Fenring", "wilkołak", "fenring", "Góry", "Mountains") },
                { "TrophySGolem", S("StoneGolem", "kamienny golem", "stone golem", "Góry", "Mountains") },
                { "TrophySerpent", S("Serpent", "wąż morski", "sea serpent", "Ocean", "Ocean") },
                { "TrophyGoblin", S("Goblin", "fuling", "fuling", "Równiny", "Plains") },
                { "TrophyGoblinBrute", S("GoblinBrute", "osiłek", "berserker", "Równiny", "Plains") },
                { "TrophyLox", S("Lox", "lox", "lox", "Równiny", "Plains") },
                { "TrophySeeker", S("Seeker", "poszukiwacz", "seeker", "Mgliste Ziemie", "Mistlands") },
                { "TrophySeekerBrute", S("SeekerBrute", "żołnierz", "seeker soldier", "Mgliste Ziemie", "Mistlands") },
                { "TrophyGjall", S("Gjall", "gjall", "gjall", "Mgliste Ziemie", "Mistlands") },
                { "TrophyCharredMelee", S("Charred_Melee", "opalony wojownik", "charred warrior", "Popieliska", "Ashlands") },
                { "TrophyMorgen", S("Morgen", "morgen", "morgen", "Popieliska", "Ashlands") },
                { "TrophyTheElder", S("gd_king", "władca Czarnego Lasu", "Black Forest boss", "Czarny Las", "Black Forest") },
                { "WolfFang", S("Wolf", "wilk", "wolf", "Góry", "Mountains") },
                { "AncientSeed", S("Greydwarf", "szarobrzes", "greydwarf", "Czarny Las", "Black Forest") },
                { "Ooze", S("Blob", "blob", "blob", "Bagna", "Swamp") },
                { "FreezeGland", S("Hatchling", "pisklę smoka", "drake", "Góry", "Mountains") },
                { "SurtlingCore", S("Surtling", "surtling", "surtling", "Bagna", "Swamp") },
                { "Crystal", S("StoneGolem", "kamienny golem", "stone golem", "Góry", "Mountains") },
                { "WitheredBone", S(null, "Bagna (krypty)", "Swamp (crypts)", null, null) },
                { "Wisp", S(null, "Mgliste Ziemie (ogniwa)", "Mistlands (wisps)", null, null) },
                { "RawMeat", S(null, "zwierzyna (dzik, jeleń)", "game animals (boar, deer)", "Łąki i dalej", "Meadows and beyond") },
                { "Honey", S(null, "ule", "beehives", "Łąki", "Meadows") },
                { "Feathers", S(null, "ptaki", "birds", "Łąki, Czarny Las", "Meadows, Black Forest") },
                { "Coal", S("Surtling", "surtling / pieczenie", "surtling / cooking", "Bagna", "Swamp") }
            };

        /// <summary>
        /// Holds null results too, so a prefab whose icon lookup failed is not looked up again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_icon =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>
        /// Keys carry an "en:" or "pl:" prefix because the cached name depends on the language.
        /// </summary>
        private static readonly Dictionary<string, string> s_item =
            new Dictionary<string, string>(StringComparer.Ordinal);

        private static Src S(string creature, string hintPl, string hintEn,
            string biomePl, string biomeEn)
        {
            return new Src { Creature = creature, HintPl = hintPl, HintEn = hintEn,
                BiomePl = biomePl, BiomeEn = biomeEn };
        }

        /// <summary>
        /// Returns the first icon from the item's shared data, or null. The result is stored even
        /// when it is null, so a call made before ObjectDB has the prefab leaves null cached for
        /// good.
        /// </summary>
        internal static Sprite Icon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            Sprite cached;
            if (s_icon.TryGetValue(prefab, out cached)) return cached;
            try
            {
                GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop idrop = g != null ? g.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData sh = idrop != null && idrop.m_itemData != null
                    ? idrop.m_itemData.m_shared : null;
                if (sh != null && sh.m_icons != null && sh.m_icons.Length > 0)
                    cached = sh.m_icons[0];
            }
            catch (Exception ex) { MagiaLog.Site("Studnia4157.Ikona", ex); }
            s_icon[prefab] = cached;
            return cached;
        }

        /// <summary>
        /// Resolves the localized item name through ObjectDB and Localization. It falls back to
        /// MagiaStudnia963Rules.ItemLabel and never returns null.
        /// </summary>
        internal static string ItemName(string prefab, bool en)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            string key = (en ? "en:" : "pl:") + prefab;
            string cached;
            if (s_item.TryGetValue(key, out cached)) return cached;
            try
            {
                GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop idrop = g != null ? g.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData sh = idrop != null && idrop.m_itemData != null
                    ? idrop.m_itemData.m_shared : null;
                if (sh != null && !string.IsNullOrEmpty(sh.m_name) && Localization.instance != null)
                {
                    string loc = Localization.instance.Localize(sh.m_name);
                    // A result that still starts with '$' is treated as an untranslated token and
                    // rejected, which lets the fallback label take over.
                    if (!string.IsNullOrEmpty(loc) && loc[0] != '$') cached = loc;
                }
            }
            catch (Exception ex) { MagiaLog.Site("Studnia4157.Nazwa", ex); }
            if (string.IsNullOrEmpty(cached))
                cached = MagiaStudnia963Rules.ItemLabel(prefab, en);
            // Empty string is stored instead of null, so the cache entry and the return value are
            // always non-null.
            s_item[key] = cached ?? "";
            return s_item[key];
        }

        /// <summary>
        /// Failed lookups are stored as "" so they can be told apart from keys never tried.
        /// CreatureName turns "" back into null on the way out.
        /// </summary>
        private static readonly Dictionary<string, string> s_creature =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Looks the creature prefab up in ZNetScene and reads the Character on the root, or else
        /// on a child. It returns the localized name, or null when nothing usable is found.
        /// </summary>
        private static string CreatureName(string prefab, bool en)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            string key = (en ? "en:" : "pl:") + prefab;
            string cached;
            if (s_creature.TryGetValue(key, out cached))
                return string.IsNullOrEmpty(cached) ? null : cached;
            try
            {
                GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Character ch = g != null ? g.GetComponent<Character>() : null;
                if (ch == null && g != null) ch = g.GetComponentInChildren<Character>();
                if (ch != null && !string.IsNullOrEmpty(ch.m_name))
                {
                    cached = Localization.instance != null ? Localization.instance.Localize(ch.m_name) : ch.m_name;
                    if (string.IsNullOrEmpty(cached) || cached[0] == '$') cached = null;
                }
            }
            catch (Exception ex) { MagiaLog.Site("Studnia4157.Stwor", ex); }
            s_creature[key] = cached ?? "";
            return string.IsNullOrEmpty(cached) ? null : cached;
        }

        /// <summary>
        /// Empty or null on either side never counts as equal, so a missing creature name never
        /// suppresses the hint.
        /// </summary>
        private static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the text that says where an item comes from. For example, "TrophyWolf" in English
        /// with the creature resolved to "Wolf": the hint "wolf" matches ignoring case, so where =
        /// "Mountains", giving "drops from: Wolf (Mountains)". If the creature is not resolved, the
        /// result is "wolf, Mountains". "WitheredBone" has no creature and no biome, so it yields
        /// just "Swamp (crypts)".
        /// </summary>
        private static string Source(string prefab, bool en)
        {
            Src s;
            if (string.IsNullOrEmpty(prefab) || !s_src.TryGetValue(prefab, out s)) return null;
            string creature = CreatureName(s.Creature, en);
            string hint = en ? s.HintEn : s.HintPl;
            string biome = en ? s.BiomeEn : s.BiomePl;
            string where = null;
            // The hint is dropped when it only repeats the creature name, so only the biome
            // remains.
            if (!string.IsNullOrEmpty(hint) && !Same(hint, creature))
                where = string.IsNullOrEmpty(biome) ? hint : (hint + ", " + biome);
            else if (!string.IsNullOrEmpty(biome))
                where = biome;
            if (!string.IsNullOrEmpty(creature))
                return (en ? "drops from: " : "wypada z: ") + creature
                    + (string.IsNullOrEmpty(where) ? "" : " (" + where + ")");
            return where;
        }

        internal static string CountText(int have, int need, bool en)
        {
            return en ? ("you have " + have + " / need " + need)
                      : ("masz " + have + " / potrzeba " + need);
        }

        /// <summary>
        /// Produces "name — source  count", or "name  count" when the item has no source entry.
        /// </summary>
        internal static string Line(string prefab, int have, int need, bool en)
        {
            string name = ItemName(prefab, en);
            string src = Source(prefab, en);
            string cnt = CountText(have, need, en);
            return string.IsNullOrEmpty(src)
                ? name + "  " + cnt
                : name + " — " + src + "  " + cnt;
        }

        /// <summary>
        /// Line for costs that accept any enemy trophy. It has no prefab, so it has no icon and a
        /// fixed label.
        /// </summary>
        internal static string AnyLine(int have, int need, bool en)
        {
            string name = en ? "Enemy trophy" : "Trofeum wroga";
            string src = en ? "any enemy trophy" : "dowolne trofeum wroga";
            return name + " — " + src + "  " + CountText(have, need, en);
        }

        /// <summary>
        /// Total is the inventory count plus the count reported by MagiaKociolek967Chests.CountFor.
        /// A null inventory or empty prefab gives 0.
        /// </summary>
        internal static int HaveItem(Inventory inv, string prefab)
        {
            if (inv == null || string.IsNullOrEmpty(prefab)) return 0;
            return MagiaStudnia963Piece.CountItem(inv, prefab)
                + MagiaKociolek967Chests.CountFor(inv, prefab, null, true);
        }

        /// <summary>
        /// Sprites can cover part of a larger texture, so the pixel textureRect is turned into 0..1
        /// UVs and only that region is drawn. For example, a 512x512 texture with rect
        /// (128,256,64,64) gives uv (0.25,0.5,0.125,0.125).
        /// </summary>
        internal static void DrawIcon(Rect r, Sprite s)
        {
            if (s == null || s.texture == null) return;
            Rect tr = s.textureRect;
            if (s.texture.width <= 0 || s.texture.height <= 0 || tr.width <= 0 || tr.height <= 0)
            {
                // When the sizes cannot be divided by, the whole texture is drawn scaled to fit.
                GUI.DrawTexture(r, s.texture, ScaleMode.ScaleToFit, true);
                return;
            }
            Rect uv = new Rect(tr.x / s.texture.width, tr.y / s.texture.height,
                tr.width / s.texture.width, tr.height / s.texture.height);
            GUI.DrawTextureWithTexCoords(r, s.texture, uv);
        }

        /// <summary>
        /// Places one chip at the cursor (cx, cy) in a left-to-right flow that wraps back to x0. It
        /// moves cx past the chip plus an 8*k gap and returns the chip height. With draw false it
        /// only measures and moves the cursor, and bg is never read.
        /// </summary>
        internal static float DrawChip(ref float cx, ref float cy, float x0, float maxX, float k,
            Sprite icon, string text, GUIStyle bg, GUIStyle fg, bool draw)
        {
            float iconH = 20f * k;
            float gap = 4f * k;
            float pad = 6f * k;
            // The row width is floored at 80*k and the text width at 40*k, so very narrow areas
            // still get a usable chip.
            float rowW = Mathf.Max(80f * k, maxX - x0);
            float textMax = Mathf.Max(40f * k, rowW - (icon != null ? (iconH + gap) : 0f) - pad * 2f);
            GUIContent tc = new GUIContent(text ?? "");
            float textW = fg.CalcSize(tc).x;
            // Text wider than the row is clamped, and CalcHeight then measures at that clamped
            // width.
            if (textW > textMax) textW = textMax;
            float textH = fg.CalcHeight(tc, textW);
            float chipW = (icon != null ? (iconH + gap) : 0f) + textW + pad * 2f;
            // Example with k=1: icon 20 and text 16 give a chip height of max(20,16)+4 = 24.
            float chipH = Mathf.Max(iconH, textH) + 4f * k;
            // A chip only wraps when it does not already start the row. A chip wider than the row
            // is placed alone on its line instead of leaving an empty line. The next row starts
            // this chip's height plus 3*k lower.
            if (cx > x0 + 1f && cx + chipW > maxX)
            {
                cx = x0;
                cy += chipH + 3f * k;
            }
            if (draw)
            {
                GUI.Label(new Rect(cx, cy, chipW, chipH), GUIContent.none, bg);
                float ix = cx + pad;
                if (icon != null)
                {
                    DrawIcon(new Rect(ix, cy + (chipH - iconH) * 0.5f, iconH, iconH), icon);
                    ix += iconH + gap;
                }
                GUI.Label(new Rect(ix, cy + (chipH - textH) * 0.5f, textW, textH), text, fg);
            }
            cx += chipW + 8f * k;
            return chipH;
        }

        /// <summary>
        /// Returns the height used from the starting cy: the rows moved down plus the height of the
        /// last chip placed. The shared cursor means both this call and the caller see where the
        /// flow ended.
        /// </summary>
        internal static float DrawCost(ref float cx, ref float cy, float x0, float maxX, float k,
            MagiaStudnia963Rules.Cost cost, Inventory inv, bool en, GUIStyle bg, GUIStyle fg, GUIStyle orSt, bool draw)
        {
            float start = cy;
            float h;
            if (cost.AnyTrophy)
            {
                string ignore;
                int have = MagiaStudnia963Piece.CountOne(inv, cost, out ignore);
                h = DrawChip(ref cx, ref cy, x0, maxX, k, null, AnyLine(have, cost.Amount, en), bg, fg, draw);
                // The single any-trophy chip ends the layout; the out value from CountOne is not
                // used.
                return (cy - start) + h;
            }
            int have1 = HaveItem(inv, cost.Item);
            float h1 = DrawChip(ref cx, ref cy, x0, maxX, k, Icon(cost.Item),
                Line(cost.Item, have1, cost.Amount, en), bg, fg, draw);
            // The alternative is shown only when it has both a name and a positive amount.
            if (!string.IsNullOrEmpty(cost.Alt) && cost.AltAmount > 0)
            {
                GUIContent oc = new GUIContent(en ? "or" : "albo");
                Vector2 osz = orSt.CalcSize(oc);
                // The "or" label wraps by the same start-of-row rule, with the row step based on
                // the first chip's height.
                if (cx > x0 + 1f && cx + osz.x + 8f * k > maxX)
                {
                    cx = x0;
                    cy += h1 + 3f * k;
                }
                if (draw) GUI.Label(new Rect(cx, cy + 2f * k, osz.x + 4f * k, osz.y), oc, orSt);
                cx += osz.x + 10f * k;
                int have2 = HaveItem(inv, cost.Alt);
                float h2 = DrawChip(ref cx, ref cy, x0, maxX, k, Icon(cost.Alt),
                    Line(cost.Alt, have2, cost.AltAmount, en), bg, fg, draw);
                return (cy - start) + h2;
            }
            return (cy - start) + h1;
        }

        /// <summary>
        /// Measures by running DrawCost from (0,0) with draw false. Passing a null bg is fine
        /// because bg is only used when drawing.
        /// </summary>
        internal static float MeasureCost(float width, float k, MagiaStudnia963Rules.Cost cost,
            Inventory inv, bool en, GUIStyle fg, GUIStyle orSt)
        {
            float cx = 0f, cy = 0f;
            return DrawCost(ref cx, ref cy, 0f, width, k, cost, inv, en, null, fg, orSt, false);
        }

        /// <summary>
        /// Called inside GUILayout. It probes the available width with a 1-pixel-high rect,
        /// measures the height at that width, reserves a rect of that height, then draws into the
        /// reserved rect.
        /// </summary>
        internal static void DrawDetailCost(MagiaStudnia963Rules.Cost cost, Inventory inv, bool en,
            float k, GUIStyle bg, GUIStyle fg, GUIStyle orSt)
        {
            Rect line = GUILayoutUtility.GetRect(10f, 1f, GUILayout.ExpandWidth(true));
            // The width is floored at 180*k so the measurement never runs at a tiny probe width.
            float width = Mathf.Max(180f * k, line.width);
            float h = MeasureCost(width, k, cost, inv, en, fg, orSt);
            Rect area = GUILayoutUtility.GetRect(width, h, GUILayout.ExpandWidth(true));
            float cx = area.x;
            float cy = area.y;
            DrawCost(ref cx, ref cy, area.x, area.xMax, k, cost, inv, en, bg, fg, orSt, true);
        }
    }
}
