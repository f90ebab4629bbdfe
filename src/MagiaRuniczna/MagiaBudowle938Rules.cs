/*
 * Holds the data and the pure rules behind two recoloured building sets, built on a fixed list of
 * entries that each copy one game piece. Cost, crafting station, icon and tooltip are each derived
 * from an entry's set and its source prefab name. FamilyOf sorts a source name into metal, wood,
 * marble or stone, and that family feeds the fallback cost, the fallback station and the stock
 * icon. Costs turns a source recipe into the set's recipe by substituting items, merging equal
 * lines and adding a set extra. Skip and ChooseKind decide per material whether and how a texture
 * is recoloured, and Recolor maps each pixel through a Look, optionally via the tone table from
 * Lut. SelfTest runs all of these against the list and sample values and reports failures as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    /// Rule math for the rune-word building sets: Grafit (graphite stone, slate, timber and metal) and
    /// Fiolet (violet wood), 107 + 144 copies of vanilla pieces. Costs, stations, icon sources and the
    /// texture recolouring are pure and checked by SelfTest.
    internal static class MagiaBudowle938Rules
    {
        /// <summary>
        /// Grafit entries are the dark stone, slate, timber and metal copies, and Fiolet entries
        /// are the violet wood copies. The set picks the prefab prefix and the token infix, decides
        /// whether Grausten is substituted, and gates the IsThatch, IsSlate, IsTimber and IsMetal
        /// flags.
        /// </summary>
        internal enum Set { Grafit, Fiolet }

        /// <summary>
        /// One recipe line: item prefab name, amount and whether it is returned on deconstruction.
        /// Costs ORs Recover when it merges two lines for the same item, and a newly added extra
        /// line always gets Recover true.
        /// </summary>
        internal struct Req { internal string Item; internal int Amount; internal bool Recover; }

        /// <summary>
        /// Material family of a source piece as FamilyOf sees it. It picks the fallback cost item,
        /// the fallback station (only Wood goes to the workbench) and the stock icon source.
        /// </summary>
        internal enum Family { Stone, Marble, Wood, Metal }

        /// <summary>
        /// Recolour mode for one material, chosen by ChooseKind: Slate for grafit slate roofs and
        /// grafit timber, Metal for grafit metal, Thatch for the straw parts of violet thatched
        /// roofs, and Normal for everything else, including all grafit stone and marble.
        /// </summary>
        internal enum Kind { Normal, Thatch, Slate, Metal }

        /// Colour build of one recolour pass.
        internal struct Look
        {
            /// <summary>
            /// Base colour channel multiplied by the tone, so with tone 1 the output channel equals
            /// this value; for example 0.15 rounds to byte 38.
            /// </summary>
            internal float BaseR;
            internal float BaseG;
            internal float BaseB;
            /// <summary>
            /// Exponent applied to the relative luminance. Values above 1 push dark and light
            /// further apart, values below 1 flatten the relief, and 1 leaves it linear.
            /// </summary>
            internal float Contrast;
            /// <summary>
            /// Final multiplier of the tone curve and of the vein brightness; every factory clamps
            /// it to 0.3..3.
            /// </summary>
            internal float Bright;
            /// <summary>
            /// Scale of the detail byte. Tone is multiplied by 1 + DetailAmp * (dTone - 128) / 128,
            /// so with 0.3 a detail byte of 0 gives 0.7 and 255 gives about 1.3.
            /// </summary>
            internal float DetailAmp;
            /// <summary>
            /// Vein colour, blended over the base colour by Recolor with weight dVein/255 * Vein *
            /// lightness.
            /// </summary>
            internal float VeinR;
            internal float VeinG;
            internal float VeinB;
            /// <summary>
            /// Vein strength 0..1; 0 skips the whole vein blend in Recolor.
            /// </summary>
            internal float Vein;
            /// <summary>
            /// Amount added to every channel at a full spark mask; 0.07 lifts each channel by about
            /// 18 of 255.
            /// </summary>
            internal float Spark;
            /// <summary>
            /// Share 0..1 of the source pixel's hue kept at the new luminance; only ThatchLook sets
            /// it above zero.
            /// </summary>
            internal float HueKeep;
        }

        /// One runic piece: its set, the vanilla prefab it copies and its PL/EN names.
        internal sealed class Entry
        {
            /// <summary>
            /// Which set the entry belongs to; Prefab, TokenKey and the Is* flags all read it.
            /// </summary>
            internal Set Set;
            /// <summary>
            /// Source prefab name, spelled with the case the list uses. Prefab, TokenKey, every Is*
            /// flag, the family and the fallback cost all derive from it.
            /// </summary>
            internal string Vanilla;
            /// <summary>
            /// Polish hammer name. SelfTest requires it to be non-empty, at most 48 characters, to
            /// start with Grafit or Fiolet matching the set, and to be unique across all entries.
            /// </summary>
            internal string Pl;
            internal string En;

            /// <summary>
            /// Name of the new prefab: the set prefix followed by the unchanged source name. For
            /// example, Grafit with stone_wall_1x1 gives MagiaRuniczna_Grafit_stone_wall_1x1.
            /// </summary>
            internal string Prefab
            {
                get { return (Set == Set.Grafit ? PrefixGrafit : PrefixFiolet) + Vanilla; }
            }

            /// <summary>
            /// Localization key built from the lowercased source name, with dots turned into
            /// underscores. Fiolet wood_wall_log_4x0.5 becomes
            /// piece_mr938_fiolet_wood_wall_log_4x0_5, and the set infix keeps a source name used
            /// in both sets apart.
            /// </summary>
            internal string TokenKey
            {
                get
                {
                    return "piece_mr938_" + (Set == Set.Grafit ? "grafit_" : "fiolet_") +
                        Vanilla.ToLowerInvariant().Replace('.', '_');
                }
            }

            /// <summary>
            /// The same key prefixed with a dollar sign, the token form of the key.
            /// </summary>
            internal string Token
            {
                get { return "$" + TokenKey; }
            }

            /// <summary>
            /// True only for the twelve violet wood_roof* thatch entries. The prefix test is
            /// ordinal and case-sensitive and requires Fiolet, so no grafit entry is ever thatch.
            /// </summary>
            internal bool IsThatch
            {
                get { return Set == Set.Fiolet && Vanilla.StartsWith("wood_roof", StringComparison.Ordinal); }
            }

            /// <summary>
            /// True for the twelve grafit darkwood_roof* entries, while the violet darkwood_roof*
            /// copies stay shingles. These entries are also IsTimber, because darkwood_ is a
            /// wood-family prefix.
            /// </summary>
            internal bool IsSlate
            {
                get { return Set == Set.Grafit && Vanilla.StartsWith("darkwood_roof", StringComparison.Ordinal); }
            }

            /// <summary>
            /// Case-insensitive because the list mixes the Piece_grausten_ and piece_grausten_
            /// spellings; it holds for either set.
            /// </summary>
            internal bool IsGrausten
            {
                get { return Vanilla.StartsWith("piece_grausten", StringComparison.OrdinalIgnoreCase); }
            }

            /// <summary>
            /// Any grafit entry whose source is wood-family, which covers the timber pieces and
            /// also the slate roofs.
            /// </summary>
            internal bool IsTimber
            {
                get { return Set == Set.Grafit && WoodFamily(Vanilla); }
            }

            /// <summary>
            /// Grafit entries with a metal-family source; a violet entry never counts, whatever its
            /// name.
            /// </summary>
            internal bool IsMetal
            {
                get { return Set == Set.Grafit && MetalFamily(Vanilla); }
            }
        }

        internal const string LogPrefix = "Budowle 938: ";
        internal const string Sec = "18 - Budowle runiczne (synchronizowane)";
        internal const string SecLook = "18 - Budowle runiczne (wygląd, lokalnie)";
        internal const string Category = "Runiczne budowle";
        internal const string CategoryGrafit = "Runiczny grafit";
        internal const string CategoryFiolet = "Runiczny fiolet";

        /// <summary>
        /// Prefixes that Prefab puts before the source name. Both start with MagiaRuniczna_, which
        /// SelfTest requires of every prefab.
        /// </summary>
        internal const string PrefixGrafit = "MagiaRuniczna_Grafit_";
        internal const string PrefixFiolet = "MagiaRuniczna_Fiolet_";

        /// <summary>
        /// Config key names. Each of the eleven keys ends in V1, and SelfTest checks all of them.
        /// </summary>
        internal const string KGrafitOn = "BudowleGrafitWlaczoneV1";
        internal const string KFioletOn = "BudowleFioletWlaczoneV1";
        internal const string KGrafitExtra = "BudowleGrafitDodatekV1";
        internal const string KFioletExtra = "BudowleFioletDodatekV1";
        internal const string KGrafitPer = "BudowleGrafitDodatekCoIleV1";
        internal const string KFioletPer = "BudowleFioletDodatekCoIleV1";
        internal const string KGrafitBright = "BudowleGrafitJasnoscV1";
        internal const string KFioletBright = "BudowleFioletJasnoscV1";
        /// "żyłki" (veins) colour.
        internal const string KVeins = "BudowleZylkiKolorV1";
        /// "wyraźność" (visibility) - how strongly the veins read.
        internal const string KVeinStrength    = "BudowleZylkiSilaV1";
        internal const string KRipple          = "BudowleFalowanieV1";

        /// Defaults for a fresh install.
        internal const string GrafitExtraDefault = "Coal";
        internal const string FioletExtraDefault = "Blueberries";
        /// <summary>
        /// Default items per extra. With 4, a piece costing 6 items gets ExtraAmount(6, 4) = 2
        /// extra.
        /// </summary>
        internal const int PerDefault = 4;

        /// <summary>
        /// Tooltip texts in Polish and English. The Descs table pairs each pair with the key that
        /// DescKey returns for it.
        /// </summary>
        internal const string DescGrafitPl = "Ciemny grafitowy kamień z drobnymi, jasnymi żyłkami. " +
            "Stawia się, łączy i trzyma ciężar dokładnie jak kamień z gry.";
        internal const string DescGrafitEn = "Dark graphite stone with fine pale veins. Places, snaps and " +
            "carries weight exactly like the game's stone.";
        internal const string DescFioletPl = "Ciemne drewno o głębokim fioletowym odcieniu. " +
            "Stawia się, łączy i trzyma ciężar dokładnie jak drewno z gry.";
        internal const string DescFioletEn = "Dark wood with a deep violet tint. Places, snaps and carries " +
            "weight exactly like the game's wood.";
        internal const string DescTimberPl = "Drewno przyciemnione na grafitowy łupek – belki, słupy, schody " +
            "i drzwi do kamiennych domów. Stawia się, łączy i trzyma ciężar dokładnie jak odpowiednik z gry.";
        internal const string DescTimberEn = "Wood darkened to graphite slate – beams, poles, stairs and doors " +
            "for stone houses. Places, snaps and carries weight exactly like the game's piece.";
        internal const string DescMetalPl = "Metal w kolorze grafitu – kraty, belki i bramy do kamiennych " +
            "domów. Stawia się, łączy i trzyma ciężar dokładnie jak odpowiednik z gry.";
        internal const string DescMetalEn = "Graphite-coloured metal – grates, beams and gates for stone " +
            "houses. Places, snaps and carries weight exactly like the game's piece.";

        /// <summary>
        /// Detail amplitude and contrast of the violet look, read by FioletLook.
        /// </summary>
        internal const float FioletDetail940  = 0.08f;
        internal const float FioletContrast940 = 1.22f;
        /// <summary>
        /// Violet base colour with blue above red above green. SelfTest's violet sample checks that
        /// this ordering survives recolouring.
        /// </summary>
        internal const float FioletR = 0.215f, FioletG = 0.105f, FioletB = 0.3f;
        /// <summary>
        /// Number of steps in the tone table. Lut fills indices 0..1023 for luminance 0..1, and
        /// Recolor rounds a pixel's luminance to the nearest index.
        /// </summary>
        internal const int LutSize = 1024;

        /// Both sets share one hammer tab.
        internal static string CategoryOf(Set s)
        {
            return "Rune World";
        }

        /// Wood-family vanilla pieces, incl. the hexagonal door, drawbridges and spiral stairs.
        internal static bool WoodFamily(string v)
        {
            // Null counts as empty. Matching is by prefix on the lowercased name, except the
            // hexagonal door, which must match exactly. The bare wood prefix also covers woodwall
            // and woodiron_*, so iron-bound beams count as wood.
            string lc = (v ?? "").ToLowerInvariant();
            return lc.StartsWith("wood") || lc.StartsWith("darkwood_") || lc.StartsWith("ashwood_") ||
                lc.StartsWith("stave_") || lc.StartsWith("scale_") ||
                lc.StartsWith("piece_dvergr_spiralstair") || lc == "piece_hexagonal_door" ||
                lc.StartsWith("piece_drawbridge");
        }
        /// <summary>
        /// Lowercased prefix test for metal pieces, with null counting as empty. FamilyOf tries
        /// this before WoodFamily.
        /// </summary>
        internal static bool MetalFamily(string v)
        {
            string lc = (v ?? "").ToLowerInvariant();
            return lc.StartsWith("iron_") || lc.StartsWith("piece_flametal_") ||
                lc.StartsWith("flametal_") || lc.StartsWith("piece_dvergr_metal");
        }

        /// Materials the retexture pass leaves alone. Grafit metal pieces skip only glass, rope and
        /// chain; "ironbeam" materials recolour on fiolet pieces and on grafit timber.
        internal static bool Skip(Entry e, string matName)
        {
            // Grafit metal pieces recolour their iron and metal materials too, so only material
            // names containing glass, rope or chain are left alone.
            if (e != null && e.IsMetal)
            {
                string m = (matName ?? "").ToLowerInvariant();
                return m.Contains("glass") || m.Contains("rope") || m.Contains("chain");
            }
            // An ironbeam material would be skipped by SkipMaterial because its name contains
            // iron. This check and the next one return early so it is recoloured on violet pieces
            // and on grafit timber.
            if (e != null && e.Set == Set.Fiolet &&
                (matName ?? "").ToLowerInvariant().Contains("ironbeam")) return false;
            if (e != null && e.Set == Set.Grafit && e.IsTimber &&
                (matName ?? "").ToLowerInvariant().Contains("ironbeam")) return false;
            // Everything else, including a null entry, falls through to the name-only rule, so
            // grafit stone and marble keep their iron, metal and glass parts.
            return SkipMaterial(matName);
        }

        /// Kind picked per material, not per set: on a thatched roof everything recolours as thatch
        /// except materials that read as wood and not as straw.
        internal static Kind ChooseKind(Entry e, string matName, string texName)
        {
            // A null entry gets the plain recolour.
            if (e == null) return Kind.Normal;
            // Grafit slate roofs and timber share one luminance falloff.
            if (e.IsSlate || e.IsTimber) return Kind.Slate;
            // Checked after slate and timber, so an entry flagged both timber and metal would get
            // Slate; SelfTest forbids that overlap.
            if (e.IsMetal) return Kind.Metal;
            // Every non-thatch entry left here, grafit stone, grafit marble and violet wood alike,
            // is Normal regardless of material.
            if (!e.IsThatch) return Kind.Normal;
            // Material and texture names are searched together. A null name concatenates as empty.
            string m = (matName + " " + texName).ToLowerInvariant();
            bool straw = m.Contains("thatch") || m.Contains("straw") ||
                m.Contains("hay") || m.Contains("roof");
            bool wood = m.Contains("wood") || m.Contains("plank") ||
                m.Contains("beam") || m.Contains("pole") || m.Contains("log");
            // Straw words win over wood words, and a name with neither recolours as thatch. For
            // example, thatch_mat gives Thatch, wood_beam_mat with wood_d gives Normal, and an
            // unrelated name such as mystery gives Thatch.
            return straw || !wood ? Kind.Thatch : Kind.Normal;
        }

        /// <summary>
        /// Shorthand constructor that keeps each list row on one line.
        /// </summary>
        private static Entry E(Set s, string v, string pl, string en)
        {
            return new Entry { Set = s, Vanilla = v, Pl = pl, En = en };
        }

        /// The 251 element list (107 grafit + 144 fiolet).
        private static Entry[] Build()
        {
            // Returns a new array on each call; only the All field calls it, during static
            // initialisation. Row order matters to SelfTest, which treats All[0] as a plain stone
            // wall and All[3] as a grausten piece. A source name may appear once in each set but
            // never twice in one set, and the counts must stay at 107 grafit and 144 violet.
            return new[]
            {
                // Stone cutter
                E(Set.Grafit, "stone_wall_1x1",                "Grafitowa ściana 1×1", "Graphite wall 1x1"),
                E(Set.Grafit, "stone_wall_2x1",                "Grafitowa ściana 2×1", "Graphite wall 2x1"),
                E(Set.Grafit, "stone_wall_4x2",                "Grafitowa ściana 4×2", "Graphite wall 4x2"),
                E(Set.Grafit, "Piece_grausten_wall_1x2",       "Grafitowa ściana ciosana 1×2",    "Dressed graphite wall 1x2"),
                E(Set.Grafit, "Piece_grausten_wall_2x2",       "Grafitowa ściana ciosana 2×2",    "Dressed graphite wall 2x2"),
                E(Set.Grafit, "Piece_grausten_wall_4x2",       "Grafitowa ściana ciosana 4×2",    "Dressed graphite wall 4x2"),
                E(Set.Grafit, "Piece_grausten_window_2x2",     "Grafitowe okno 2×2",              "Graphite window 2x2"),
                E(Set.Grafit, "Piece_grausten_window_4x2",     "Grafitowe okno 4×2",              "Graphite window 4x2"),
                E(Set.Grafit, "Piece_grausten_wall_arch",      "Grafitowa ściana z łukiem",       "Graphite arched wall"),
                E(Set.Grafit, "Piece_grausten_wall_arch_inverted", "Grafitowa ściana z łukiem (odwrócona)", "Graphite arched wall (inverted)"),
                E(Set.Grafit, "stone_arch",                    "Grafitowy łuk",                   "Graphite arch"),
                E(Set.Grafit, "Piece_grausten_pillar_arch_small", "Grafitowy łuk mały",           "Graphite small arch"),
                E(Set.Grafit, "Piece_grausten_pillar_arch",    "Grafitowy łuk średni",            "Graphite medium arch"),
                E(Set.Grafit, "stone_floor_2x2",               "Grafitowa podłoga 2×2",           "Graphite floor 2x2"),
                E(Set.Grafit, "stone_floor",                   "Grafitowa podłoga 4×4",           "Graphite floor 4x4"),
                E(Set.Grafit, "Piece_grausten_floor_1x1",      "Grafitowa posadzka 1×1",          "Graphite tile floor 1x1"),
                E(Set.Grafit, "Piece_grausten_floor_2x2",      "Grafitowa posadzka 2×2",          "Graphite tile floor 2x2"),
                E(Set.Grafit, "Piece_grausten_floor_4x4",      "Grafitowa posadzka 4×4",          "Graphite tile floor 4x4"),
                E(Set.Grafit, "stone_pillar",                  "Grafitowy słup",                  "Graphite pillar"),
                E(Set.Grafit, "Piece_grausten_pillarbase_small",   "Grafitowa kolumna mała",      "Graphite small column"),
                E(Set.Grafit, "Piece_grausten_pillarbase_medium",  "Grafitowa kolumna średnia",   "Graphite medium column"),
                E(Set.Grafit, "Piece_grausten_pillarbase_tapered", "Grafitowa kolumna zwężana",   "Graphite tapered column"),
                E(Set.Grafit, "Piece_grausten_pillarbase_tapered_inverted", "Grafitowa kolumna zwężana (odwrócona)", "Graphite tapered column (inverted)"),
                E(Set.Grafit, "Piece_grausten_pillarbeam_small",   "Grafitowa belka mała",        "Graphite small beam"),
                E(Set.Grafit, "Piece_grausten_pillarbeam_medium",  "Grafitowa belka średnia",     "Graphite medium beam"),
                E(Set.Grafit, "stone_stair",                   "Grafitowe schody",                "Graphite stairs"),
                E(Set.Grafit, "piece_grausten_stonestair",     "Grafitowe schody ciosane",        "Dressed graphite stairs"),
                E(Set.Grafit, "Piece_grausten_stone_ladder",   "Grafitowe strome schody",         "Graphite steep stairs"),
                E(Set.Grafit, "stone_fence",                   "Grafitowa balustrada",            "Graphite railing"),
                E(Set.Grafit, "piece_grausten_roof_45",        "Grafitowy dach 45°",              "Graphite roof 45"),
                E(Set.Grafit, "piece_grausten_roof_45_corner", "Grafitowy narożnik dachu 45° A",  "Graphite roof corner 45 A"),
                E(Set.Grafit, "piece_grausten_roof_45_corner2","Grafitowy narożnik dachu 45° B",  "Graphite roof corner 45 B"),
                E(Set.Grafit, "piece_grausten_roof_45_arch",   "Grafitowy dach łukowy 45°",       "Graphite arched roof 45"),
                E(Set.Grafit, "piece_grausten_roof_45_arch_corner",  "Grafitowy narożnik dachu łukowego A", "Graphite arched roof corner A"),
                E(Set.Grafit, "piece_grausten_roof_45_arch_corner2", "Grafitowy narożnik dachu łukowego B", "Graphite arched roof corner B"),

                // Graphite slate roofs
                E(Set.Grafit, "darkwood_roof",                  "Grafitowy dach łupkowy 26°",         "Graphite slate roof 26"),
                E(Set.Grafit, "darkwood_roof_45",               "Grafitowy dach łupkowy 45°",         "Graphite slate roof 45"),
                E(Set.Grafit, "darkwood_roof_67",               "Grafitowy dach łupkowy 67°",         "Graphite slate roof 67"),
                E(Set.Grafit, "darkwood_roof_top",              "Grafitowa kalenica łupkowa 26°",     "Graphite slate ridge 26"),
                E(Set.Grafit, "darkwood_roof_top_45",           "Grafitowa kalenica łupkowa 45°",     "Graphite slate ridge 45"),
                E(Set.Grafit, "darkwood_roof_top_67",           "Grafitowa kalenica łupkowa 67°",     "Graphite slate ridge 67"),
                E(Set.Grafit, "darkwood_roof_icorner",          "Grafitowy narożnik wewn. łupków 26°", "Graphite slate inner corner 26"),
                E(Set.Grafit, "darkwood_roof_icorner_45",       "Grafitowy narożnik wewn. łupków 45°", "Graphite slate inner corner 45"),
                E(Set.Grafit, "darkwood_roof_icorner_67",       "Grafitowy narożnik wewn. łupków 67°", "Graphite slate inner corner 67"),
                E(Set.Grafit, "darkwood_roof_ocorner",          "Grafitowy narożnik zewn. łupków 26°", "Graphite slate outer corner 26"),
                E(Set.Grafit, "darkwood_roof_ocorner_45",       "Grafitowy narożnik zewn. łupków 45°", "Graphite slate outer corner 45"),
                E(Set.Grafit, "darkwood_roof_ocorner_67",       "Grafitowy narożnik zewn. łupków 67°", "Graphite slate outer corner 67"),

                // Fiolet wood from the workbench
                E(Set.Fiolet, "woodwall",                       "Fioletowa ściana 2×2",               "Violet wood wall 2x2"),
                E(Set.Fiolet, "wood_wall_half",                 "Fioletowa ściana 2×1",               "Violet wood wall half"),
                E(Set.Fiolet, "wood_wall_quarter",              "Fioletowa ściana 1×1",               "Violet wood wall 1x1"),
                E(Set.Fiolet, "wood_wall_roof_upsidedown",      "Fioletowa ściana 26° (odwrócona)",   "Violet wood wall 26 (inverted)"),
                E(Set.Fiolet, "wood_wall_roof_45",              "Fioletowa ściana 45°",               "Violet wood wall 45"),
                E(Set.Fiolet, "wood_wall_roof_45_upsidedown",   "Fioletowa ściana 45° (odwrócona)",   "Violet wood wall 45 (inverted)"),
                E(Set.Fiolet, "wood_wall_roof_67_a",            "Fioletowa ściana 67°",               "Violet wood wall 67"),
                E(Set.Fiolet, "wood_wall_roof_67_upsidedown",   "Fioletowa ściana 67° (odwrócona)",   "Violet wood wall 67 (inverted)"),
                E(Set.Fiolet, "wood_wall_roof_top",             "Fioletowy krzyż dachu 26°",          "Violet roof cross 26"),
                E(Set.Fiolet, "wood_wall_roof_top_45",          "Fioletowy krzyż dachu 45°",          "Violet roof cross 45"),
                E(Set.Fiolet, "wood_wall_roof_top_67",          "Fioletowy krzyż dachu 67°",          "Violet roof cross 67"),
                E(Set.Fiolet, "darkwood_decowall",              "Fioletowa rzeźbiona przegroda",      "Violet carved divider"),
                E(Set.Fiolet, "wood_window",                    "Fioletowa okiennica",                "Violet wood shutter"),
                E(Set.Fiolet, "wood_door",                      "Fioletowe drzwi",                    "Violet wood door"),
                E(Set.Fiolet, "wood_gate",                      "Fioletowa brama",                    "Violet wood gate"),
                E(Set.Fiolet, "darkwood_gate",                  "Fioletowa brama duża",               "Violet large gate"),
                E(Set.Fiolet, "darkwood_arch",                  "Fioletowy łuk",                      "Violet wood arch"),
                E(Set.Fiolet, "wood_floor",                     "Fioletowa podłoga 2×2",              "Violet wood floor 2x2"),
                E(Set.Fiolet, "wood_floor_1x1",                 "Fioletowa podłoga 1×1",              "Violet wood floor 1x1"),
                E(Set.Fiolet, "wood_ledge",                     "Fioletowy gzyms",                    "Violet wood ledge"),
                E(Set.Fiolet, "wood_stair",                     "Fioletowe schody",                   "Violet wood stairs"),
                E(Set.Fiolet, "wood_stepladder",                "Fioletowa drabina",                  "Violet wood ladder"),
                E(Set.Fiolet, "wood_beam_1",                    "Fioletowa belka 1 m",                "Violet wood beam 1m"),
                E(Set.Fiolet, "wood_beam",                      "Fioletowa belka 2 m",                "Violet wood beam 2m"),
                E(Set.Fiolet, "darkwood_beam4x4",               "Fioletowa belka 4 m",                "Violet wood beam 4m"),
                E(Set.Fiolet, "wood_beam_26",                   "Fioletowa belka 26°",                "Violet wood beam 26"),
                E(Set.Fiolet, "wood_beam_45",                   "Fioletowa belka 45°",                "Violet wood beam 45"),
                E(Set.Fiolet, "wood_beam_67",                   "Fioletowa belka 67°",                "Violet wood beam 67"),
                E(Set.Fiolet, "wood_pole",                      "Fioletowy słup 1 m",                 "Violet wood pole 1m"),
                E(Set.Fiolet, "wood_pole2",                     "Fioletowy słup 2 m",                 "Violet wood pole 2m"),
                E(Set.Fiolet, "darkwood_pole4",                 "Fioletowy słup 4 m",                 "Violet wood pole 4m"),
                E(Set.Fiolet, "wood_fence",                     "Fioletowa balustrada",               "Violet wood railing"),
                E(Set.Fiolet, "wood_fence_gate",                "Fioletowa furtka",                   "Violet wood railing gate"),
                E(Set.Fiolet, "darkwood_roof",                  "Fioletowy dach gontowy 26°",         "Violet shingle roof 26"),
                E(Set.Fiolet, "darkwood_roof_45",               "Fioletowy dach gontowy 45°",         "Violet shingle roof 45"),
                E(Set.Fiolet, "darkwood_roof_67",               "Fioletowy dach gontowy 67°",         "Violet shingle roof 67"),
                E(Set.Fiolet, "darkwood_roof_top",              "Fioletowa kalenica 26°",             "Violet roof ridge 26"),
                E(Set.Fiolet, "darkwood_roof_top_45",           "Fioletowa kalenica 45°",             "Violet roof ridge 45"),
                E(Set.Fiolet, "darkwood_roof_top_67",           "Fioletowa kalenica 67°",             "Violet roof ridge 67"),
                E(Set.Fiolet, "darkwood_roof_icorner",          "Fioletowy narożnik wewnętrzny dachu 26°", "Violet roof inner corner 26"),
                E(Set.Fiolet, "darkwood_roof_icorner_45",       "Fioletowy narożnik wewnętrzny dachu 45°", "Violet roof inner corner 45"),
                E(Set.Fiolet, "darkwood_roof_icorner_67",       "Fioletowy narożnik wewnętrzny dachu 67°", "Violet roof inner corner 67"),
                E(Set.Fiolet, "darkwood_roof_ocorner",          "Fioletowy narożnik zewnętrzny dachu 26°", "Violet roof outer corner 26"),
                E(Set.Fiolet, "darkwood_roof_ocorner_45",       "Fioletowy narożnik zewnętrzny dachu 45°", "Violet roof outer corner 45"),
                E(Set.Fiolet, "darkwood_roof_ocorner_67",       "Fioletowy narożnik zewnętrzny dachu 67°", "Violet roof outer corner 67"),
                // Thatch roofs
                E(Set.Fiolet, "wood_roof",                      "Fioletowa strzecha 26°",             "Violet thatch roof 26"),
                E(Set.Fiolet, "wood_roof_45",                   "Fioletowa strzecha 45°",             "Violet thatch roof 45"),
                E(Set.Fiolet, "wood_roof_67",                   "Fioletowa strzecha 67°",             "Violet thatch roof 67"),
                E(Set.Fiolet, "wood_roof_top",                  "Fioletowa kalenica strzechy 26°",    "Violet thatch ridge 26"),
                E(Set.Fiolet, "wood_roof_top_45",               "Fioletowa kalenica strzechy 45°",    "Violet thatch ridge 45"),
                E(Set.Fiolet, "wood_roof_top_67",               "Fioletowa kalenica strzechy 67°",    "Violet thatch ridge 67"),
                E(Set.Fiolet, "wood_roof_icorner",              "Fioletowy narożnik wewn. strzechy 26°", "Violet thatch inner corner 26"),
                E(Set.Fiolet, "wood_roof_icorner_45",           "Fioletowy narożnik wewn. strzechy 45°", "Violet thatch inner corner 45"),
                E(Set.Fiolet, "wood_roof_icorner_67",           "Fioletowy narożnik wewn. strzechy 67°", "Violet thatch inner corner 67"),
                E(Set.Fiolet, "wood_roof_ocorner",              "Fioletowy narożnik zewn. strzechy 26°", "Violet thatch outer corner 26"),
                E(Set.Fiolet, "wood_roof_ocorner_45",           "Fioletowy narożnik zewn. strzechy 45°", "Violet thatch outer corner 45"),
                E(Set.Fiolet, "wood_roof_ocorner_67",           "Fioletowy narożnik zewn. strzechy 67°", "Violet thatch outer corner 67"),

                // BlackMarble blocks
                E(Set.Grafit, "blackmarble_1x1",                  "Grafitowy blok 1×1×1",              "Graphite block 1x1x1"),
                E(Set.Grafit, "blackmarble_2x1x1",                "Grafitowy blok 2×1×1",              "Graphite block 2x1x1"),
                E(Set.Grafit, "blackmarble_2x2x1",                "Grafitowy blok 2×2×1",              "Graphite block 2x2x1"),
                E(Set.Grafit, "blackmarble_2x2x2",                "Grafitowy blok 2×2×2",              "Graphite block 2x2x2"),
                E(Set.Grafit, "blackmarble_floor",                "Grafitowa płyta podłogowa 2×2",     "Graphite floor slab 2x2"),
                E(Set.Grafit, "blackmarble_floor_large",          "Grafitowa płyta podłogowa 4×4",     "Graphite floor slab 4x4"),
                E(Set.Grafit, "blackmarble_floor_triangle",       "Grafitowa płyta trójkątna",         "Graphite triangle slab"),
                E(Set.Grafit, "blackmarble_tile_floor_1x1",       "Grafitowa płytka podłogowa mała",   "Graphite floor tile small"),
                E(Set.Grafit, "blackmarble_tile_floor_2x2",       "Grafitowa płytka podłogowa duża",   "Graphite floor tile large"),
                E(Set.Grafit, "blackmarble_tile_wall_1x1",        "Grafitowa płytka ścienna mała",     "Graphite wall tile small"),
                E(Set.Grafit, "blackmarble_tile_wall_2x2",        "Grafitowa płytka ścienna duża",     "Graphite wall tile large"),
                E(Set.Grafit, "blackmarble_tile_wall_2x4",        "Grafitowa płytka ścienna wysoka",   "Graphite wall tile tall"),
                E(Set.Grafit, "blackmarble_base_1",               "Grafitowy cokół",                   "Graphite plinth"),
                E(Set.Grafit, "blackmarble_base_2",               "Grafitowy cokół szeroki",           "Graphite wide plinth"),
                E(Set.Grafit, "blackmarble_basecorner",           "Grafitowy narożnik cokołu",         "Graphite plinth corner"),
                E(Set.Grafit, "blackmarble_out_1",                "Grafitowy gzyms",                   "Graphite cornice"),
                E(Set.Grafit, "blackmarble_out_2",                "Grafitowy gzyms szeroki",           "Graphite wide cornice"),
                E(Set.Grafit, "blackmarble_outcorner",            "Grafitowy narożnik gzymsu",         "Graphite cornice corner"),
                E(Set.Grafit, "blackmarble_tip",                  "Grafitowa iglica (ćwiartka)",       "Graphite quarter spire"),
                E(Set.Grafit, "blackmarble_column_1",             "Grafitowa kolumna wąska",           "Graphite column small"),
                E(Set.Grafit, "blackmarble_column_2",             "Grafitowa kolumna szeroka",         "Graphite column wide"),
                E(Set.Grafit, "blackmarble_column_3",             "Grafitowa kolumna wysoka",          "Graphite column tall"),
                E(Set.Grafit, "blackmarble_arch",                 "Grafitowy łuk marmurowy",           "Graphite marble arch"),
                E(Set.Grafit, "blackmarble_slope_1x2",            "Grafitowy klin",                    "Graphite slope"),
                E(Set.Grafit, "blackmarble_slope_inverted_1x2",   "Grafitowy klin (odwrócony)",        "Graphite slope (inverted)"),
                E(Set.Grafit, "blackmarble_stair",                "Grafitowe schody marmurowe",        "Graphite marble stairs"),
                E(Set.Grafit, "blackmarble_stair_corner",         "Grafitowe schody narożne prawe",    "Graphite corner stairs right"),
                E(Set.Grafit, "blackmarble_stair_corner_left",    "Grafitowe schody narożne lewe",     "Graphite corner stairs left"),

                // Graphite timber: stairs, poles, beams, doors and gates
                E(Set.Grafit, "wood_stair",                     "Grafitowe schody drewniane",         "Graphite wood stairs"),
                E(Set.Grafit, "ashwood_stair",                  "Grafitowe schody popielne",          "Graphite ashwood stairs"),
                E(Set.Grafit, "piece_dvergr_spiralstair",       "Grafitowe schody kręcone lewe",      "Graphite spiral stairs left"),
                E(Set.Grafit, "piece_dvergr_spiralstair_right", "Grafitowe schody kręcone prawe",     "Graphite spiral stairs right"),
                E(Set.Grafit, "wood_stepladder",                "Grafitowa drabina",                  "Graphite ladder"),
                E(Set.Grafit, "wood_pole",                      "Grafitowy słup drewniany 1 m",       "Graphite timber pole 1m"),
                E(Set.Grafit, "darkwood_pole",                  "Grafitowy słup drewniany 2 m",       "Graphite timber pole 2m"),
                E(Set.Grafit, "darkwood_pole4",                 "Grafitowy słup drewniany 4 m",       "Graphite timber pole 4m"),
                E(Set.Grafit, "wood_beam_1",                    "Grafitowa belka drewniana 1 m",      "Graphite timber beam 1m"),
                E(Set.Grafit, "darkwood_beam",                  "Grafitowa belka drewniana 2 m",      "Graphite timber beam 2m"),
                E(Set.Grafit, "darkwood_beam4x4",               "Grafitowa belka drewniana 4 m",      "Graphite timber beam 4m"),
                E(Set.Grafit, "darkwood_beam_26",               "Grafitowa belka drewniana 26°",      "Graphite timber beam 26"),
                E(Set.Grafit, "darkwood_beam_45",               "Grafitowa belka drewniana 45°",      "Graphite timber beam 45"),
                E(Set.Grafit, "darkwood_beam_67",               "Grafitowa belka drewniana 67°",      "Graphite timber beam 67"),
                E(Set.Grafit, "woodiron_pole",                  "Grafitowy słup okuty",            "Graphite iron-bound pole"),
                E(Set.Grafit, "woodiron_beam",                  "Grafitowa belka okuta 2 m",       "Graphite iron-bound beam 2m"),
                E(Set.Grafit, "woodiron_beam_26",               "Grafitowa belka okuta 26°",       "Graphite iron-bound beam 26"),
                E(Set.Grafit, "woodiron_beam_45",               "Grafitowa belka okuta 45°",       "Graphite iron-bound beam 45"),
                E(Set.Grafit, "woodiron_beam_67",               "Grafitowa belka okuta 67°",       "Graphite iron-bound beam 67"),
                E(Set.Grafit, "wood_door",                      "Grafitowe drzwi",                    "Graphite door"),
                E(Set.Grafit, "wood_window",                    "Grafitowa okiennica",                "Graphite shutter"),
                E(Set.Grafit, "darkwood_gate",                  "Grafitowa brama",                    "Graphite gate"),
                E(Set.Grafit, "piece_hexagonal_door",           "Grafitowa brama sześciokątna",       "Graphite hexagonal gate"),
                E(Set.Grafit, "iron_grate",                     "Grafitowa krata (brama)",            "Graphite grate gate"),
                // Metal
                E(Set.Grafit, "iron_wall_1x1",                 "Grafitowa krata ścienna 1×1",        "Graphite cage wall 1x1"),
                E(Set.Grafit, "iron_wall_2x2",                  "Grafitowa krata ścienna 2×2",        "Graphite cage wall 2x2"),
                E(Set.Grafit, "iron_floor_1x1_v2",              "Grafitowa krata podłogowa 1×1",     "Graphite cage floor 1x1"),
                E(Set.Grafit, "iron_floor_2x2",                 "Grafitowa krata podłogowa 2×2",     "Graphite cage floor 2x2"),
                E(Set.Grafit, "Piece_flametal_pillar",        "Grafitowy słup metalowy",            "Graphite metal pillar"),
                E(Set.Grafit, "Piece_flametal_beam",          "Grafitowa belka metalowa",           "Graphite metal beam"),
                E(Set.Grafit, "flametal_gate",                "Grafitowa brama metalowa",           "Graphite metal gate"),
                E(Set.Grafit, "piece_dvergr_metal_wall_2x2",  "Grafitowa ściana metalowa",          "Graphite metal wall"),

                // Fiolet logs, tarred and iron-bound beams
                E(Set.Fiolet, "wood_wall_roof_a",               "Fioletowa ściana 26°",               "Violet wood wall 26"),
                E(Set.Fiolet, "wood_pole_log",                  "Fioletowy słup z bala 2 m",          "Violet log pole 2m"),
                E(Set.Fiolet, "wood_pole_log_4",                "Fioletowy słup z bala 4 m",          "Violet log pole 4m"),
                E(Set.Fiolet, "wood_wall_log",                  "Fioletowa belka z bala 2 m",         "Violet log beam 2m"),
                E(Set.Fiolet, "wood_wall_log_4x0.5",            "Fioletowa belka z bala 4 m",         "Violet log beam 4m"),
                E(Set.Fiolet, "wood_log_26",                    "Fioletowa belka z bala 26°",         "Violet log beam 26"),
                E(Set.Fiolet, "wood_log_45",                    "Fioletowa belka z bala 45°",         "Violet log beam 45"),
                E(Set.Fiolet, "wood_log_67",                    "Fioletowa belka z bala 67°",         "Violet log beam 67"),
                E(Set.Fiolet, "darkwood_pole",                  "Fioletowy słup smołowany 2 m",       "Violet tarred pole 2m"),
                E(Set.Fiolet, "darkwood_beam",                  "Fioletowa belka smołowana 2 m",      "Violet tarred beam 2m"),
                E(Set.Fiolet, "darkwood_beam_26",               "Fioletowa belka smołowana 26°",      "Violet tarred beam 26"),
                E(Set.Fiolet, "darkwood_beam_45",               "Fioletowa belka smołowana 45°",      "Violet tarred beam 45"),
                E(Set.Fiolet, "darkwood_beam_67",               "Fioletowa belka smołowana 67°",      "Violet tarred beam 67"),
                E(Set.Fiolet, "woodiron_pole",                  "Fioletowy słup okuty",               "Violet iron-bound pole"),
                E(Set.Fiolet, "woodiron_beam",                  "Fioletowa belka okuta 2 m",          "Violet iron-bound beam 2m"),
                E(Set.Fiolet, "woodiron_beam_26",               "Fioletowa belka okuta 26°",          "Violet iron-bound beam 26"),
                E(Set.Fiolet, "woodiron_beam_45",               "Fioletowa belka okuta 45°",          "Violet iron-bound beam 45"),
                E(Set.Fiolet, "woodiron_beam_67",               "Fioletowa belka okuta 67°",          "Violet iron-bound beam 67"),

                // Ashwood family
                E(Set.Fiolet, "ashwood_quarterwall_1x1",           "Fioletowa ściana popielna 1×1",     "Violet ashwood wall 1x1"),
                E(Set.Fiolet, "ashwood_halfwall_1x2",              "Fioletowa ściana popielna 2×1",     "Violet ashwood half wall"),
                E(Set.Fiolet, "ashwood_wall_2x2",                  "Fioletowa ściana popielna 2×2",     "Violet ashwood wall 2x2"),
                E(Set.Fiolet, "ashwood_wall_arch",                 "Fioletowa ściana popielna z łukiem", "Violet ashwood arched wall"),
                E(Set.Fiolet, "ashwood_decowall_2x2",              "Fioletowa ściana popielna zdobiona", "Violet ashwood decorative wall"),
                E(Set.Fiolet, "ashwood_decowall_divider",          "Fioletowa przegroda popielna",      "Violet ashwood divider"),
                E(Set.Fiolet, "ashwood_decowall_tree",             "Fioletowe okno popielne zdobione",  "Violet ashwood decorative window"),
                E(Set.Fiolet, "ashwood_wall_roof_26",              "Fioletowa ściana popielna 26°",     "Violet ashwood wall 26"),
                E(Set.Fiolet, "ashwood_wall_roof_26_upsidedown",   "Fioletowa ściana popielna 26° (odwrócona)", "Violet ashwood wall 26 (inverted)"),
                E(Set.Fiolet, "ashwood_wall_roof_45",              "Fioletowa ściana popielna 45°",     "Violet ashwood wall 45"),
                E(Set.Fiolet, "ashwood_wall_roof_45_upsidedown",   "Fioletowa ściana popielna 45° (odwrócona)", "Violet ashwood wall 45 (inverted)"),
                E(Set.Fiolet, "ashwood_wall_roof_67_a",            "Fioletowa ściana popielna 67°",     "Violet ashwood wall 67"),
                E(Set.Fiolet, "ashwood_wall_roof_67_upsidedown",   "Fioletowa ściana popielna 67° (odwrócona)", "Violet ashwood wall 67 (inverted)"),
                E(Set.Fiolet, "ashwood_floor_1x1",                 "Fioletowa podłoga popielna 1×1",    "Violet ashwood floor 1x1"),
                E(Set.Fiolet, "ashwood_floor_2x2",                 "Fioletowa podłoga popielna 2×2",    "Violet ashwood floor 2x2"),
                E(Set.Fiolet, "ashwood_deco_floor",                "Fioletowa podłoga popielna zdobiona", "Violet ashwood decorative floor"),
                E(Set.Fiolet, "ashwood_arch_big",                  "Fioletowy łuk popielny",            "Violet ashwood arch"),
                E(Set.Fiolet, "ashwood_arch_bottom",               "Fioletowy łuk popielny dolny",      "Violet ashwood bottom arch"),
                E(Set.Fiolet, "ashwood_arch_top",                  "Fioletowy łuk popielny górny",      "Violet ashwood top arch"),
                E(Set.Fiolet, "ashwood_pole_1m",                   "Fioletowy słup popielny 1 m",       "Violet ashwood pole 1m"),
                E(Set.Fiolet, "ashwood_pole_2m",                   "Fioletowy słup popielny 2 m",       "Violet ashwood pole 2m"),
                E(Set.Fiolet, "ashwood_beam_1m",                   "Fioletowa belka popielna 1 m",      "Violet ashwood beam 1m"),
                E(Set.Fiolet, "ashwood_beam_2m",                   "Fioletowa belka popielna 2 m",      "Violet ashwood beam 2m"),
                E(Set.Fiolet, "ashwood_wall_beam_26",              "Fioletowa belka popielna 26°",      "Violet ashwood beam 26"),
                E(Set.Fiolet, "ashwood_wall_beam_45",              "Fioletowa belka popielna 45°",      "Violet ashwood beam 45"),
                E(Set.Fiolet, "ashwood_wall_beam_67",              "Fioletowa belka popielna 67°",      "Violet ashwood beam 67"),
                E(Set.Fiolet, "ashwood_wall_cross_26",             "Fioletowy krzyż popielny 26°",      "Violet ashwood roof cross 26"),
                E(Set.Fiolet, "ashwood_wall_cross_45",             "Fioletowy krzyż popielny 45°",      "Violet ashwood roof cross 45"),
                E(Set.Fiolet, "ashwood_wall_cross_67",             "Fioletowy krzyż popielny 67°",      "Violet ashwood roof cross 67"),
                E(Set.Fiolet, "ashwood_door",                      "Fioletowe drzwi popielne",          "Violet ashwood door"),
                E(Set.Fiolet, "ashwood_stair",                     "Fioletowe schody popielne",         "Violet ashwood stairs"),

                // Stave family
                E(Set.Fiolet, "stave_wall_2x2",                    "Fioletowa ściana ciesielska",       "Violet timber wall"),
                E(Set.Fiolet, "stave_deco_wall_2x2",               "Fioletowa ściana toczona",          "Violet lathed timber wall"),
                E(Set.Fiolet, "stave_pole_2m",                     "Fioletowy słup ciesielski 2 m",     "Violet timber pole 2m"),
                E(Set.Fiolet, "stave_pole_4m",                     "Fioletowy słup ciesielski 4 m",     "Violet timber pole 4m"),
                E(Set.Fiolet, "stave_deco_pole_2m",                "Fioletowy słup zdobiony 2 m",       "Violet decorated timber pole 2m"),
                E(Set.Fiolet, "stave_beam_2m",                     "Fioletowa belka ciesielska 2 m",    "Violet timber beam 2m"),
                E(Set.Fiolet, "stave_beam_4m",                     "Fioletowa belka ciesielska 4 m",    "Violet timber beam 4m"),
                E(Set.Fiolet, "stave_beam_26",                     "Fioletowa belka ciesielska 26°",    "Violet timber beam 26"),
                E(Set.Fiolet, "stave_beam_45",                     "Fioletowa belka ciesielska 45°",    "Violet timber beam 45"),
                E(Set.Fiolet, "stave_beam_67",                     "Fioletowa belka ciesielska 67°",    "Violet timber beam 67"),
                E(Set.Fiolet, "stave_deco_beam_2m",                "Fioletowa belka zdobiona 2 m",      "Violet decorated timber beam 2m"),
                E(Set.Fiolet, "stave_deco_beam_26",                "Fioletowa belka zdobiona 26°",      "Violet decorated timber beam 26"),
                E(Set.Fiolet, "stave_deco_beam_45",                "Fioletowa belka zdobiona 45°",      "Violet decorated timber beam 45"),
                E(Set.Fiolet, "stave_deco_beam_67",                "Fioletowa belka zdobiona 67°",      "Violet decorated timber beam 67"),
                E(Set.Fiolet, "stave_wall_cross_26",               "Fioletowy krzyż ciesielski 26°",    "Violet timber roof cross 26"),
                E(Set.Fiolet, "stave_wall_cross_45",               "Fioletowy krzyż ciesielski 45°",    "Violet timber roof cross 45"),
                E(Set.Fiolet, "stave_wall_cross_67",               "Fioletowy krzyż ciesielski 67°",    "Violet timber roof cross 67"),
                E(Set.Fiolet, "stave_gate",                        "Fioletowa brama ciesielska",        "Violet timber gate"),

                // Scale family: sloped walls and their upside-down variants, both handednesses.
                E(Set.Fiolet, "scale_quarterwall_1x1",            "Fioletowa ściana łuskowa 1×1",        "Violet scalewood wall 1x1"),
                E(Set.Fiolet, "scale_halfwall_1x2",               "Fioletowa ściana łuskowa 2×1",        "Violet scalewood half wall"),
                E(Set.Fiolet, "scale_wall_2x2",                   "Fioletowa ściana łuskowa 2×2",        "Violet scalewood wall 2x2"),
                E(Set.Fiolet, "scale_wall_roof_26",               "Fioletowa ściana łuskowa 26° lewa",   "Violet scalewood wall 26 left"),
                E(Set.Fiolet, "scale_wall_roof_26_flipped",       "Fioletowa ściana łuskowa 26° prawa",  "Violet scalewood wall 26 right"),
                E(Set.Fiolet, "scale_wall_roof_26_upsidedown",    "Fioletowa ściana łuskowa 26° prawa (odwr.)",  "Violet scalewood wall 26 right (inverted)"),
                E(Set.Fiolet, "scale_wall_roof_26_upsidedown_flipped", "Fioletowa ściana łuskowa 26° lewa (odwr.)", "Violet scalewood wall 26 left (inverted)"),
                E(Set.Fiolet, "scale_wall_roof_45",               "Fioletowa ściana łuskowa 45° lewa",   "Violet scalewood wall 45 left"),
                E(Set.Fiolet, "scale_wall_roof_45_flipped",       "Fioletowa ściana łuskowa 45° prawa",  "Violet scalewood wall 45 right"),
                E(Set.Fiolet, "scale_wall_roof_45_upsidedown",    "Fioletowa ściana łuskowa 45° prawa (odwr.)",  "Violet scalewood wall 45 right (inverted)"),
                E(Set.Fiolet, "scale_wall_roof_45_upsidedown_flipped", "Fioletowa ściana łuskowa 45° lewa (odwr.)", "Violet scalewood wall 45 left (inverted)"),
                E(Set.Fiolet, "scale_wall_roof_67",               "Fioletowa ściana łuskowa 67° lewa",   "Violet scalewood wall 67 left"),
                E(Set.Fiolet, "scale_wall_roof_67_flipped",       "Fioletowa ściana łuskowa 67° prawa",  "Violet scalewood wall 67 right"),
                E(Set.Fiolet, "scale_wall_roof_67_upsidedown",    "Fioletowa ściana łuskowa 67° prawa (odwr.)",  "Violet scalewood wall 67 right (inverted)"),
                E(Set.Fiolet, "scale_wall_roof_67_upsidedown_flipped", "Fioletowa ściana łuskowa 67° lewa (odwr.)", "Violet scalewood wall 67 left (inverted)"),

                // Hexagonal gate, drawbridges and spiral stairs
                E(Set.Fiolet, "piece_hexagonal_door",             "Fioletowa brama sześciokątna",      "Violet hexagonal gate"),
                E(Set.Fiolet, "piece_drawbridge",                 "Fioletowy most zwodzony",           "Violet drawbridge"),
                E(Set.Fiolet, "piece_drawbridge_log",             "Fioletowy most zwodzony z bali",    "Violet log drawbridge"),
                E(Set.Fiolet, "piece_dvergr_spiralstair",         "Fioletowe schody kręcone lewe",     "Violet spiral stairs left"),
                E(Set.Fiolet, "piece_dvergr_spiralstair_right",   "Fioletowe schody kręcone prawe",    "Violet spiral stairs right"),
            };
        }

        /// Localization key of the tooltip: per set, with own texts for grafit timber and metal.
        internal static string DescKey(Set s)
        {
            // Set-level key, used for every violet entry and for grafit stone, marble and
            // slate-free pieces.
            return s == Set.Grafit ? "piece_mr938_grafit_desc" : "piece_mr938_fiolet_desc";
        }
        internal static string DescKey(Entry e)
        {
            // Timber is checked first, so grafit slate roofs, which are also timber, get the
            // timber text. Violet entries always reach the set key because both flags require
            // Grafit.
            if (e.IsTimber) return "piece_mr938_grafit_drewno_desc";
            if (e.IsMetal) return "piece_mr938_grafit_metal_desc";
            return DescKey(e.Set);
        }

        // Grafit asks for stone where the vanilla piece wants grausten.
        internal static readonly string[,] Substitute =
        {
            { "Grausten", "Stone" },
        };

        internal static string SubstituteItem(Set s, string item)
        {
            // Only grafit recipes are rewritten, and a null item passes through unchanged.
            // Matching against column 0 is ordinal and case-sensitive, so Grausten becomes Stone
            // but grausten would stay.
            if (s != Set.Grafit || item == null) return item;
            for (int i = 0; i < Substitute.GetLength(0); i++)
                if (string.Equals(item, Substitute[i, 0], StringComparison.Ordinal)) return Substitute[i, 1];
            return item;
        }

        /// One extra item per started `per` vanilla items.
        internal static int ExtraAmount(int vanillaTotal, int per)
        {
            // Zero or negative inputs give no extra rather than a division by zero or a negative
            // amount.
            if (per <= 0 || vanillaTotal <= 0) return 0;
            // Ceiling division: (5 + 3) / 4 = 2, (4 + 3) / 4 = 1, and (1 + 3) / 4 = 1.
            return (vanillaTotal + per - 1) / per;
        }

        /// The vanilla cost with substitutions applied and equal items merged, plus the set extra.
        internal static List<Req> Costs(Set s, IList<Req> vanilla, string extraItem, int per)
        {
            // Lines keep the order in which each item first appears. The extra item goes last
            // unless it merges into an earlier line. A null source list yields no lines and no
            // extra.
            List<Req> result = new List<Req>();
            int total = 0;
            if (vanilla != null)
            {
                foreach (Req r in vanilla)
                {
                    // Lines with no item or a non-positive amount are dropped, and they do not
                    // count toward the extra.
                    if (string.IsNullOrEmpty(r.Item) || r.Amount <= 0) continue;
                    string item = SubstituteItem(s, r.Item);
                    // The total adds amounts across all items, so the extra scales with the whole
                    // recipe rather than with each item.
                    total += r.Amount;
                    // The lookup runs after substitution, so Grausten and Stone in one grafit
                    // recipe fold into one Stone line.
                    int idx = result.FindIndex(x => x.Item == item);
                    if (idx >= 0)
                    {
                        // Req is a struct, so the line is copied, changed and written back;
                        // assigning to result[idx].Amount directly would not compile.
                        Req merged = result[idx];
                        merged.Amount += r.Amount;
                        merged.Recover = merged.Recover || r.Recover;
                        result[idx] = merged;
                    }
                    else
                    {
                        result.Add(new Req { Item = item, Amount = r.Amount, Recover = r.Recover });
                    }
                }
            }
            // The extra is computed from the total of the kept lines. A null or empty extra item
            // adds nothing.
            int extra = string.IsNullOrEmpty(extraItem) ? 0 : ExtraAmount(total, per);
            if (extra > 0)
            {
                // Trimmed after the emptiness check, so surrounding spaces in the configured name
                // do not affect matching.
                string ex = extraItem.Trim();
                int idx = result.FindIndex(x => x.Item == ex);
                // If the extra item is already in the recipe, its amount grows and the line keeps
                // its own Recover. For example, grafit Stone 2 plus Grausten 3 with extra Stone
                // gives a total of 5 and an extra of 2, ending as one line of Stone 7.
                if (idx >= 0)
                {
                    Req merged = result[idx];
                    merged.Amount += extra;
                    result[idx] = merged;
                }
                else
                {
                    // A newly added extra line is always recoverable.
                    result.Add(new Req { Item = ex, Amount = extra, Recover = true });
                }
            }
            return result;
        }

        /// <summary>
        /// Built once during static initialisation. HasIn, Has and SelfTest scan it linearly.
        /// </summary>
        internal static readonly Entry[] All = Build();

        /// <summary>
        /// Rows of key, Polish text and English text. The keys are exactly the four values DescKey
        /// can return.
        /// </summary>
        internal static readonly string[,] Descs =
        {
            { "piece_mr938_grafit_desc", DescGrafitPl, DescGrafitEn },
            { "piece_mr938_fiolet_desc", DescFioletPl, DescFioletEn },
            { "piece_mr938_grafit_drewno_desc", DescTimberPl, DescTimberEn },
            { "piece_mr938_grafit_metal_desc", DescMetalPl, DescMetalEn },
        };

        private static bool HasIn(Set s, string v)
        {
            // Ordinal, case-sensitive match on the source name within one set.
            foreach (Entry e in All) if (e.Set == s && e.Vanilla == v) return true;
            return false;
        }
        private static bool Has(string v)
        {
            // Same scan, ignoring the set.
            foreach (Entry e in All) if (e.Vanilla == v) return true;
            return false;
        }

        // Family of a vanilla piece by its prefab name; BlackMarble is its own family, never stone.
        internal static Family FamilyOf(Entry e)
        {
            // A null entry or null name counts as empty and ends as Stone.
            string src = (e == null ? null : e.Vanilla) ?? "";
            string lc = src.ToLowerInvariant();
            // Metal is tested before wood and marble. Anything matching none of the three, such as
            // stone_ and piece_grausten_ names, is Stone.
            if (MetalFamily(lc)) return Family.Metal;
            if (WoodFamily(lc)) return Family.Wood;
            if (lc.StartsWith("blackmarble_")) return Family.Marble;
            return Family.Stone;
        }

        /// Cost item used when the vanilla recipe can't be read.
        internal static string FallbackItem(Entry e)
        {
            // Item per family for a recipe built from nothing: BlackMarble, Wood, Iron or Stone.
            switch (FamilyOf(e))
            {
                case Family.Marble: return "BlackMarble";
                case Family.Wood: return "Wood";
                case Family.Metal: return "Iron";
                default: return "Stone";
            }
        }

        /// Cost amount scaled off the vanilla size naming.
        internal static int FallbackAmount(Entry e)
        {
            string lower = (e == null ? null : e.Vanilla) ?? "";
            lower = lower.ToLowerInvariant();
            // Tiers are tried from largest to smallest and the first hit wins. So
            // blackmarble_2x2x2 costs 8 before its 2x2 is seen, wood_fence_gate costs 8 through
            // gate, and blackmarble_tile_floor_2x2 costs 4.
            if (lower.Contains("4x4") || lower.Contains("large") || lower.Contains("2x4") ||
                lower.Contains("2x2x2") || lower.Contains("gate") || lower.Contains("drawbridge"))
                return 8;
            // Matches are plain substrings. The _4 pattern also hits angle suffixes such as _45,
            // so darkwood_roof_45 costs 4 while darkwood_roof matches no tier and costs 3.
            if (lower.Contains("2x2") || lower.Contains("4x2") || lower.Contains("_4") ||
                lower.Contains("4m") || lower.Contains("stair") || lower.Contains("column_3") ||
                lower.Contains("base_2") || lower.Contains("out_2"))
                return 4;
            // For example, blackmarble_tip and ashwood_pole_1m reach this tier and cost 2.
            if (lower.Contains("1x1") || lower.Contains("small") || lower.Contains("tip") ||
                lower.Contains("_1m") || lower.Contains("triangle"))
                return 2;
            return 3; // rows, panels and single beams
        }

        internal static List<Req> FallbackCost(Entry e)
        {
            // Always a single recoverable line of at least 2 items, to which Costs later adds the
            // set extra.
            return new List<Req> { new Req { Item = FallbackItem(e), Amount = FallbackAmount(e), Recover = true } };
        }

        /// <summary>
        /// Crafting stations a copied piece may keep. ChooseStation replaces any other value with
        /// the family fallback.
        /// </summary>
        internal static readonly string[] Stations =
            { "piece_workbench", "piece_stonecutter", "forge", "blackforge", "piece_magetable",
              "piece_artisanstation" };

        /// <summary>
        /// Ordinal and case-sensitive; null and empty never match.
        /// </summary>
        internal static bool StationValid(string s)
        {
            foreach (string v in Stations)
                if (string.Equals(v, s, StringComparison.Ordinal)) return true;
            return false;
        }

        /// Wood pieces fall back to the workbench, all others to the stone cutter.
        internal static string FallbackStation(Entry e)
        {
            // Marble, metal and stone all go to the stone cutter, and only wood goes to the
            // workbench.
            if (FamilyOf(e) != Family.Wood) return "piece_stonecutter";
            return "piece_workbench";
        }

        internal static string ChooseStation(Entry e, string vanillaStation)
        {
            // Keeps the source station when it is listed in Stations, for example forge for a
            // metal piece. An empty or unlisted name such as Hammer falls back by family.
            if (!StationValid(vanillaStation)) return FallbackStation(e);
            return vanillaStation;
        }

        /// Stock icon source per family.
        internal static string FamilyIconSource(Entry e)
        {
            // Each returned name is itself a source in All and belongs to the same family, which
            // SelfTest checks for every entry.
            switch (FamilyOf(e))
            {
                case Family.Marble: return "blackmarble_1x1";
                case Family.Wood:   return "woodwall";
                case Family.Metal:  return "iron_grate";
                default:            return "stone_wall_2x1";
            }
        }

        internal static Look GrafitLook(float bright, string veins, float veinStrength)
        {
            // Near-black base with blue slightly above red, mild contrast and a light sparkle.
            Look look = new Look { BaseR = 0.15f, BaseG = 0.155f, BaseB = 0.17f,
                Contrast = 0.85f, Bright = Clamp(bright, 0.3f, 3f), DetailAmp = 0.3f, Spark = 0.07f };
            // Vein strength is clamped to 0..1 before the colour choice, which can still set it to
            // zero.
            look.Vein = Clamp(veinStrength, 0f, 1f);
            // Zlote = golden veins, Brak/0 = none, anything else silver.
            string v = (veins ?? "").Trim().ToLowerInvariant();
            if (v.StartsWith("z")) { look.VeinR = 0.66f; look.VeinG = 0.55f; look.VeinB = 0.33f; }
            else if (v.StartsWith("b") || v == "0") { look.Vein = 0f; look.VeinR = look.VeinG = look.VeinB = 0.5f; }
            else { look.VeinR = 0.6f; look.VeinG = 0.59f; look.VeinB = 0.56f; }
            return look;
        }

        internal static Look FioletLook(float bright)
        {
            // No vein, spark or hue keep, so the violet look only tints the colour and reshapes
            // the tone.
            return new Look { BaseR = FioletR, BaseG = FioletG, BaseB = FioletB,
                Contrast = FioletContrast940, Bright = Clamp(bright, 0.3f, 3f), DetailAmp = FioletDetail940 };
        }

        /// Dark lilac thatch keeping a little of the source hue.
        internal static Look ThatchLook(float bright)
        {
            // The highest contrast of the looks (1.25) keeps straw blades well apart from their
            // shadows, and the small HueKeep leaves some of the source warmth.
            return new Look { BaseR = 0.23f, BaseG = 0.165f, BaseB = 0.25f, Contrast = 1.25f,
                Bright = Clamp(bright, 0.3f, 3f), DetailAmp = 0.10f, HueKeep = 0.15f };
        }
        /// Grafit slate: the grafit look over a darker base, with flat contrast and weaker veins.
        internal static Look SlateLook(float bright, string veins, float veinStrength)
        {
            // Starts from the grafit look, so the vein colour choice is shared. A strength of 0.75
            // ends as 0.2625 after the 0.35 factor.
            Look look = GrafitLook(bright, veins, veinStrength);
            look.Contrast = 1.0f;
            look.Vein *= 0.35f;
            look.Spark = 0.04f;
            look.BaseR = 0.14f;  look.BaseG = 0.147f;  look.BaseB = 0.165f;
            return look;
        }

        /// Grafit metal: a cool dark base with little detail.
        internal static Look MetalLook(float bright)
        {
            // Small detail amplitude and spark keep metal surfaces even, and it has no veins.
            return new Look { BaseR = 0.165f, BaseG = 0.17f, BaseB = 0.185f, Contrast = 1.05f,
                Bright = Clamp(bright, 0.3f, 3f), DetailAmp = 0.05f, Spark = 0.02f };
        }

        internal static float Clamp(float v, float a, float b)
        {
            // Returns a when v is below a and b when v is above b. NaN fails both comparisons and
            // is returned unchanged.
            return v < a ? a : (v > b ? b : v);
        }

        /// Luminance 0..1 of an 8-bit rgb.
        internal static float Luma(byte r, byte g, byte b)
        {
            // Rec. 601 weights divided by 255, so white gives 1 and mid grey 128 gives about
            // 0.502.
            return (0.299f * r + 0.587f * g + 0.114f * b) / 255f;
        }

        /// Precomputed tone curve over LutSize luminance steps; Recolor with this table matches the formula.
        internal static float[] Lut(float mean, Look look)
        {
            // The table is valid only for the mean and the look's Contrast and Bright it was built
            // with; Recolor does not check that they match.
            float[] lut = new float[LutSize];
            // Match Recolor's guarded branch: mean can be near zero on some source areas.
            float baseMean = mean > 0.02f ? mean : 0.02f;
            for (int i = 0; i < LutSize; i++)
            {
                // Same relative luminance as Recolor. Step i stands for luminance i/1023, divided
                // by the floored mean and capped at 2.5. With mean 0.5, step 1023 gives 2 and step
                // 256 gives about 0.5.
                float luma = Clamp(i / (float)(LutSize - 1) / baseMean, 0f, 2.5f);
                lut[i] = (float)Math.Pow(luma, look.Contrast) * look.Bright;
            }
            return lut;
        }

        internal static void Recolor(byte r, byte g, byte b, float mean, byte dTone, byte dVein, byte dSpark,
            Look look, out byte @or, out byte og, out byte ob)
        {
            // Formula path: a null table makes Recolor compute the tone with Math.Pow for each
            // pixel.
            Recolor(r, g, b, mean, (float[])null, dTone, dVein, dSpark, look, out @or, out og, out ob);
        }

        /// Recolors one 8-bit pixel: keeps the relief (its own luminance, divided by the source mean)
        /// and maps it through the look's colour. dTone is the pixel's detail byte (128 = mid) that
        /// lifts or darkens the tone; dVein/dSpark are the vein and spark mask bytes.
        internal static void Recolor(byte r, byte g, byte b, float mean, float[] lut, byte dTone, byte dVein,
            byte dSpark, Look look, out byte @or, out byte og, out byte ob)
        {
            float luma = Luma(r, g, b);
            // The 0.02 floor avoids dividing by a near-zero mean. With mean 0, every luminance of
            // 0.05 or more hits the 2.5 cap.
            float baseMean = mean > 0.02f ? mean : 0.02f;
            float rel = Clamp(luma / baseMean, 0f, 2.5f);
            // The table path rounds luminance to the nearest of 1024 steps, and the index stays
            // within 0..1023 because luminance is clamped to 1. For the grafit look, grey 128 with
            // mean 128/255 gives rel 1 and tone 1, so the output is (38, 40, 43).
            float tone = lut != null
                ? lut[(int)(Clamp(luma, 0f, 1f) * (LutSize - 1) + 0.5f)]
                : (float)Math.Pow(rel, look.Contrast) * look.Bright;
            // A detail byte of 128 leaves the tone unchanged, 255 raises it by almost DetailAmp,
            // and 0 lowers it by DetailAmp.
            tone *= 1f + look.DetailAmp * ((dTone - 128) / 128f);
            float fr = look.BaseR * tone;
            float fg = look.BaseG * tone;
            float fb = look.BaseB * tone;
            // Veins only on the lighter stone, never in dark joints.
            if (look.Vein > 0f && dVein > 0)
            {
                // Vein weight ramps from 0 at rel 0.55 to full at rel 0.85. Grey 40 against mean
                // 128/255 has rel about 0.31, so it gets no vein. Grey 180 has rel about 1.41, so
                // with silver veins at strength 0.75 and mask 255 its red rises from 51 to 139.
                float light = Clamp((rel - 0.55f) / 0.3f, 0f, 1f);
                float k = dVein / 255f * look.Vein * light;
                // Vein brightness follows the relief but stays within 0.5..1.3 times Bright, so
                // veins read on both dim and bright stone.
                float veinTone = look.Bright * Clamp(0.75f + 0.25f * rel, 0.5f, 1.3f);
                fr = fr * (1f - k) + look.VeinR * veinTone * k;
                fg = fg * (1f - k) + look.VeinG * veinTone * k;
                fb = fb * (1f - k) + look.VeinB * veinTone * k;
            }
            if (look.Spark > 0f && dSpark > 0)
            {
                // Spark is added equally to all channels after the vein blend, which lifts the
                // pixel toward white without changing its tint.
                float spark = look.Spark * (dSpark / 255f);
                fr += spark;
                fg += spark;
                fb += spark;
            }
            // Keep part of the source hue at the new luminance.
            if (look.HueKeep > 0f && luma > 0.01f)
            {
                // The source colour is scaled so its luminance equals that of the new colour and
                // then blended in by HueKeep. Because luminance is linear, the blend changes only
                // the hue and keeps the brightness, before clamping.
                float newLuma = 0.299f * fr + 0.587f * fg + 0.114f * fb;
                float hr = r / 255f / luma * newLuma;
                float hg = g / 255f / luma * newLuma;
                float hb = b / 255f / luma * newLuma;
                float keep = Clamp(look.HueKeep, 0f, 1f);
                fr = fr * (1f - keep) + hr * keep;
                fg = fg * (1f - keep) + hg * keep;
                fb = fb * (1f - keep) + hb * keep;
            }
            @or = ToByte(fr);
            og = ToByte(fg);
            ob = ToByte(fb);
        }

        private static byte ToByte(float v)
        {
            // Clamp, then round half up. For example, 0.155 gives 39.525 + 0.5, which truncates to
            // 40.
            v = Clamp(v, 0f, 1f) * 255f + 0.5f;
            return (byte)(v > 255f ? 255 : (int)v);
        }

        internal static int DetailTiles(Set s)
        {
            return s == Set.Grafit ? 4 : 3;
        }

        /// Metal, glass, rope and similar materials keep their look.
        internal static bool SkipMaterial(string matName)
        {
            // Plain substring test on the lowercased name, with null counting as empty. Any name
            // containing iron, including woodiron or ironbeam materials, is kept unless Skip has
            // already returned.
            string m = (matName ?? "").ToLowerInvariant();
            return m.Contains("iron") || m.Contains("metal") || m.Contains("glass") || m.Contains("rope") ||
                m.Contains("chain") || m.Contains("bronze") || m.Contains("copper") || m.Contains("nail");
        }

        /// Checks the element list, costs, stations and recolour rules; why holds the failures or a summary.
        internal static bool SelfTest(out string why)
        {
            StringBuilder sb = new StringBuilder();
            int fail = 0;
            int n = 0;
            // Counts every check and records only the failures, each as FAIL followed by its
            // label.
            void T(bool ok, string what)
            {
                n++;
                if (!ok)
                {
                    fail++;
                    sb.Append("FAIL ").Append(what).Append("; ");
                }
            }

            // Uniqueness is checked through HashSet.Add, which returns false on a repeat.
            HashSet<string> prefabs = new HashSet<string>();
            HashSet<string> tokens = new HashSet<string>();
            HashSet<string> pairs = new HashSet<string>();
            HashSet<string> names = new HashSet<string>();
            int grafitCount = 0;
            int fioletCount = 0;
            foreach (Entry e in All)
            {
                T(prefabs.Add(e.Prefab), "prefab unikalny " + e.Prefab);
                T(tokens.Add(e.TokenKey), "token unikalny " + e.TokenKey);
                T(pairs.Add(e.Set + "/" + e.Vanilla), "element z gry raz w zestawie " + e.Vanilla);
                T(!string.IsNullOrEmpty(e.Pl) && !string.IsNullOrEmpty(e.En) && e.Pl.Length <= 48, "nazwa PL/EN " + e.Vanilla);
                T(e.Prefab.StartsWith("MagiaRuniczna_") && e.Prefab.IndexOf(' ') < 0, "przedrostek prefabu " + e.Prefab);
                T(e.Set == Set.Grafit ? e.Pl.StartsWith("Grafit") : e.Pl.StartsWith("Fiolet"), "nazwa zaczyna się od zestawu " + e.Pl);
                string lc = e.Vanilla.ToLowerInvariant();
                // Stone here means the stone_, piece_grausten_ or blackmarble_ prefixes. A grafit
                // entry must be stone or carry one of the slate, timber or metal flags, and a
                // violet entry must be wood-family and never stone.
                bool stone = lc.StartsWith("stone_") || lc.StartsWith("piece_grausten_") || lc.StartsWith("blackmarble_");
                if (e.Set == Set.Grafit)
                {
                    grafitCount++;
                    T(stone || e.IsSlate || e.IsTimber || e.IsMetal, "grafit: kamień, łupek, grafitowe drewno albo metal " + e.Vanilla);
                }
                else
                {
                    fioletCount++;
                    T(WoodFamily(e.Vanilla) && !stone, "fiolet tylko z drewna (bez kamiennych schodów) " + e.Vanilla);
                }
                // The fallback recipe plus the default extra at 4 per item must give two positive
                // lines. Every fallback amount is at least 2, so the extra is at least 1, and
                // neither Coal nor Blueberries equals a fallback item, so the extra line never
                // merges.
                List<Req> cost = Costs(e.Set, FallbackCost(e), e.Set == Set.Grafit ? GrafitExtraDefault : FioletExtraDefault, 4);
                T(cost.Count >= 2 && cost[0].Amount > 0 && cost[1].Amount > 0, "zapasowy koszt niepusty " + e.Vanilla);
                // An empty source station must fall back to the family station, and the stone
                // cutter must be kept as it is.
                T(StationValid(FallbackStation(e)) && ChooseStation(e, "") == FallbackStation(e) &&
                    ChooseStation(e, "piece_stonecutter") == "piece_stonecutter", "stół " + e.Vanilla);
                // The icon source, wrapped in a new entry, must fall into the same family as the
                // entry itself.
                T(!string.IsNullOrEmpty(FamilyIconSource(e)) &&
                    FamilyOf(new Entry { Set = e.Set, Vanilla = FamilyIconSource(e) }) == FamilyOf(e), "ikona rodziny " + e.Vanilla);
                T(names.Add(e.Pl), "nazwa w młotku unikalna " + e.Pl);
                T(!(e.IsTimber && e.IsMetal) && !(e.IsSlate && e.IsMetal), "jeden wygląd na element " + e.Vanilla);
            }
            // Hard count of both sets; adding or removing a row changes it.
            T(grafitCount == 107 && fioletCount == 144, "liczba elementów 107 + 144 (jest " + grafitCount + " + " + fioletCount + ")");

            // Wooden stairs must exist in both sets, and the stone and marble stairs only in
            // grafit.
            foreach (string v in new[] { "wood_stair", "wood_stepladder", "ashwood_stair", "piece_dvergr_spiralstair", "piece_dvergr_spiralstair_right" })
                T(HasIn(Set.Grafit, v) && HasIn(Set.Fiolet, v), "drewniane schody w obu zestawach: " + v);
            foreach (string v in new[] { "stone_stair", "blackmarble_stair", "blackmarble_stair_corner", "blackmarble_stair_corner_left", "piece_grausten_stonestair", "Piece_grausten_stone_ladder" })
                T(HasIn(Set.Grafit, v) && !HasIn(Set.Fiolet, v), "kamienne schody tylko w graficie: " + v);
            // Violet uses wood_wall_roof_a for its 26-degree wall, never wood_wall_roof.
            T(!HasIn(Set.Fiolet, "wood_wall_roof") && HasIn(Set.Fiolet, "wood_wall_roof_a"), "ściana 26° tylko z młotka gry (bez wariantu B)");

            // blackmarble_tile_floor_2x2 hits the 2x2 tier, so its fallback is 4 BlackMarble plus
            // ExtraAmount(4, 4) = 1 Coal.
            Entry marble = new Entry { Set = Set.Grafit, Vanilla = "blackmarble_tile_floor_2x2" };
            List<Req> marbleCost = Costs(Set.Grafit, FallbackCost(marble), GrafitExtraDefault, 4);
            T(FallbackItem(marble) == "BlackMarble" && marbleCost[0].Item == "BlackMarble" && marbleCost[0].Amount == 4 &&
                marbleCost[1].Item == GrafitExtraDefault && marbleCost[1].Amount == 1, "marmur bez kosztu → 4 czarnego marmuru + 1 węgiel");
            T(FallbackItem(new Entry { Set = Set.Fiolet, Vanilla = "stave_beam_2m" }) == "Wood" &&
                FallbackItem(new Entry { Set = Set.Grafit, Vanilla = "iron_wall_1x1" }) == "Iron" &&
                FallbackItem(new Entry { Set = Set.Grafit, Vanilla = "Piece_grausten_floor_1x1" }) == "Stone", "");
            // ashwood_stair is wood, so it falls back to the workbench, while marble falls back to
            // the stone cutter.
            Entry ashStair = new Entry { Set = Set.Fiolet, Vanilla = "ashwood_stair" };
            T(FallbackStation(ashStair) == "piece_workbench" && FallbackStation(marble) == "piece_stonecutter" &&
                !StationValid("") && !StationValid("Hammer"), "zapasowe stoły");

            // Iron-bound beams and poles must exist in both sets; the following lists require the
            // listed beams and poles in each set.
            foreach (string v in new[] { "woodiron_pole", "woodiron_beam", "woodiron_beam_26", "woodiron_beam_45", "woodiron_beam_67" })
                T(HasIn(Set.Grafit, v) && HasIn(Set.Fiolet, v), "belka okuta w obu zestawach: " + v);
            foreach (string v in new[] { "wood_beam_1", "wood_beam", "darkwood_beam4x4", "wood_beam_26", "wood_beam_45", "wood_beam_67",
                "wood_pole", "wood_pole2", "darkwood_pole4", "darkwood_beam", "darkwood_beam_26", "darkwood_beam_45", "darkwood_beam_67",
                "darkwood_pole", "wood_pole_log", "wood_pole_log_4", "wood_wall_log", "wood_wall_log_4x0.5", "wood_log_26", "wood_log_45",
                "wood_log_67", "ashwood_pole_1m", "ashwood_pole_2m", "ashwood_beam_1m", "ashwood_beam_2m", "ashwood_wall_beam_26",
                "ashwood_wall_beam_45", "ashwood_wall_beam_67", "stave_pole_2m", "stave_pole_4m", "stave_beam_2m", "stave_beam_4m",
                "stave_beam_26", "stave_beam_45", "stave_beam_67" })
                T(HasIn(Set.Fiolet, v), "fiolet: belka/słup " + v);
            foreach (string v in new[] { "wood_beam_1", "darkwood_beam", "darkwood_beam4x4", "darkwood_beam_26", "darkwood_beam_45",
                "darkwood_beam_67", "wood_pole", "darkwood_pole", "darkwood_pole4", "Piece_grausten_pillarbeam_small",
                "Piece_grausten_pillarbeam_medium", "Piece_flametal_beam", "Piece_flametal_pillar", "stone_pillar" })
                T(HasIn(Set.Grafit, v), "grafit: belka/słup " + v);
            T(HasIn(Set.Grafit, "wood_door") && HasIn(Set.Grafit, "darkwood_gate") && HasIn(Set.Grafit, "iron_grate") &&
                HasIn(Set.Grafit, "wood_window") && HasIn(Set.Fiolet, "wood_door") && HasIn(Set.Fiolet, "ashwood_door") &&
                HasIn(Set.Fiolet, "stave_gate") && HasIn(Set.Fiolet, "piece_hexagonal_door"), "drzwi, bramy, okiennice w obu zestawach");
            T(HasIn(Set.Fiolet, "wood_wall_roof_a") && HasIn(Set.Fiolet, "scale_wall_roof_67_upsidedown_flipped") &&
                HasIn(Set.Grafit, "blackmarble_floor_triangle") && HasIn(Set.Grafit, "blackmarble_slope_inverted_1x2"),
                "ściany 26° z młotka, łuskowe, trójkąty i kliny");

            // Checks material rules on specific entries. The grafit iron-bound beam keeps its
            // metal parts but recolours its wood and Ironbeam materials as slate, and the grate
            // recolours as metal but keeps its glass.
            foreach (Entry e in All)
            {
                if (e.Vanilla == "woodiron_beam" && e.Set == Set.Grafit)
                    T(ChooseKind(e, "woodiron_mat", "") == Kind.Slate && Skip(e, "woodiron_metal") && !Skip(e, "wood_mat"),
                        "grafit: okucie zostaje żelazem, drewno belki → grafit");
                if (e.Vanilla == "woodiron_beam_26" && e.Set == Set.Grafit)
                    T(e.IsTimber && !Skip(e, "Ironbeam_mat") && !Skip(e, "Ironbeam_Worn_mat") &&
                        ChooseKind(e, "Ironbeam_mat", "Ironbeam_d") == Kind.Slate, "grafit: belka okuta 26° (Ironbeam_mat) przebarwiona (0.42.213)");
                if (e.Vanilla == "iron_grate")
                    T(e.IsMetal && ChooseKind(e, "iron_mat", "") == Kind.Metal && !Skip(e, "iron_mat") && Skip(e, "glass"),
                        "grafit: krata przebarwiona na grafitowy metal");
                if (e.IsTimber)
                    T(DescKey(e) == "piece_mr938_grafit_drewno_desc", "opis grafitowego drewna " + e.Vanilla);
            }
            T(CategoryOf(Set.Grafit) == "Rune World" && CategoryOf(Set.Fiolet) == "Rune World", "0.42.172: obie rodziny w jednej zakładce młotka");
            T(Descs.GetLength(0) == 4, "4 opisy");

            // Requires twelve each of violet thatch, violet shingle and grafit slate roofs.
            int thatchCount = 0, shingleCount = 0, slateCount = 0;
            foreach (Entry e in All)
            {
                if (e.IsThatch) thatchCount++;
                if (e.Set == Set.Fiolet && e.Vanilla.StartsWith("darkwood_roof")) shingleCount++;
                if (e.IsSlate) slateCount++;
            }
            T(thatchCount == 12 && shingleCount == 12 && slateCount == 12,
                "dachy: strzecha " + thatchCount + ", gont " + shingleCount + ", łupek " + slateCount);
            // Every roof shape and angle must exist as violet thatch, grafit slate and violet
            // shingle; the darkwood name is the thatch name with dark prefixed.
            foreach (string angle in new[] { "", "_45", "_67" })
                foreach (string roof in new[] { "wood_roof", "wood_roof_top", "wood_roof_icorner", "wood_roof_ocorner" })
                    T(HasIn(Set.Fiolet, roof + angle) && HasIn(Set.Grafit, "dark" + roof + angle) && HasIn(Set.Fiolet, "dark" + roof + angle),
                        "dach " + roof + angle + " (strzecha, łupek, gont)");
            // Each broad word must appear in some source name of each set.
            foreach (string word in new[] { "wall", "floor", "stair", "fence", "roof", "arch" })
            {
                bool inGrafit = false;
                bool inFiolet = false;
                foreach (Entry e in All)
                {
                    if (!e.Vanilla.ToLowerInvariant().Contains(word)) continue;
                    if (e.Set == Set.Grafit) inGrafit = true;
                    else inFiolet = true;
                }
                T(inGrafit && inFiolet, "oba zestawy mają: " + word);
            }
            T(Has("Piece_grausten_window_2x2") && Has("wood_window") && Has("wood_door") && Has("wood_beam") && Has("wood_pole2") &&
                Has("stone_pillar") && Has("darkwood_roof_top") && Has("darkwood_roof_icorner_45") && Has("darkwood_roof_ocorner_45"),
                "okna, drzwi, belki, słupy, kalenice, narożniki");

            // Grafit Grausten 6 becomes Stone 6 plus ExtraAmount(6, 4) = 2 Coal.
            List<Req> grausten = Costs(Set.Grafit, new List<Req> { new Req { Item = "Grausten", Amount = 6, Recover = true } }, GrafitExtraDefault, 4);
            T(grausten.Count == 2 && grausten[0].Item == "Stone" && grausten[0].Amount == 6 &&
                grausten[1].Item == GrafitExtraDefault && grausten[1].Amount == 2, "grausten → kamień + węgiel 2 na 6");
            // Violet Wood 2 gets ExtraAmount(2, 4) = 1 Blueberries as a second line.
            List<Req> woodWall = Costs(Set.Fiolet, new List<Req> { new Req { Item = "Wood", Amount = 2, Recover = true } }, FioletExtraDefault, 4);
            T(woodWall.Count == 2 && woodWall[0].Item == "Wood" && woodWall[0].Amount == 2 &&
                woodWall[1].Item == FioletExtraDefault && woodWall[1].Amount == 1, "ściana 2 drewna + 1 borówka");
            // Violet keeps Grausten as it is, and an empty extra adds no line.
            List<Req> noSwap = Costs(Set.Fiolet, new List<Req> { new Req { Item = "Grausten", Amount = 1 } }, "", 4);
            T(noSwap.Count == 1 && noSwap[0].Item == "Grausten", "zamiana tylko w grafitowym, pusty dodatek = brak");
            T(ExtraAmount(1, 4) == 1 && ExtraAmount(4, 4) == 1 && ExtraAmount(5, 4) == 2 && ExtraAmount(12, 4) == 3 &&
                ExtraAmount(5, 0) == 0 && ExtraAmount(0, 4) == 0, "dodatek: 1 na rozpoczęte 4");
            // Stone 2 and Grausten 3 merge into Stone 5, then extra Stone 2 merges in, giving 7 on
            // one line.
            List<Req> summed = Costs(Set.Grafit, new List<Req> { new Req { Item = "Stone", Amount = 2 }, new Req { Item = "Grausten", Amount = 3 } }, "Stone", 4);
            T(summed.Count == 1 && summed[0].Item == "Stone" && summed[0].Amount == 7, "te same przedmioty zsumowane (2+3 kamienia + 2 dodatku)");

            // Sample pixels: mid grey through the grafit look must come out dark and slightly
            // cool. A warm brown (128, 100, 70) at mean 100/255 through the violet look traces to
            // about (58, 28, 81), with red and blue above green.
            Look grafitLook = GrafitLook(1f, "Srebrne", 0.75f);
            Look fioletLook = FioletLook(1f);
            byte r, g, b;
            Recolor(128, 128, 128, 0.5019608f, 128, 0, 0, grafitLook, out r, out g, out b);
            T(r < 60 && g < 60 && b < 60 && b >= r, "grafit: średnia jasność → ciemny, lekko zimny (" + r + "," + g + "," + b + ")");
            Recolor(128, 100, 70, 0.39215687f, 128, 0, 0, fioletLook, out r, out g, out b);
            T(r < 80 && b > g && r > g, "fiolet: ciemny, czerwień i niebieski ponad zielenią (" + r + "," + g + "," + b + ")");

            byte veinDark, plainDark, veinLight, plainLight, dimWood, brightWood;
            // Veins must leave a dark joint pixel unchanged and must add more than 40 to a light
            // one.
            Recolor(40, 40, 40, 0.5019608f, 128, 255, 0, grafitLook, out veinDark, out _, out _);
            Recolor(40, 40, 40, 0.5019608f, 128, 0, 0, grafitLook, out plainDark, out _, out _);
            T(veinDark == plainDark, "żyłki nie wchodzą w ciemne fugi");
            Recolor(180, 180, 180, 0.5019608f, 128, 255, 0, grafitLook, out veinLight, out _, out _);
            Recolor(180, 180, 180, 0.5019608f, 128, 0, 0, grafitLook, out plainLight, out _, out _);
            T(veinLight > plainLight + 40, "żyłki widoczne na jasnym kamieniu");
            // A brighter source must stay brighter after the violet look, so the grain order
            // survives.
            Recolor(60, 60, 60, 0.4f, 128, 0, 0, fioletLook, out dimWood, out _, out _);
            Recolor(120, 120, 120, 0.4f, 128, 0, 0, fioletLook, out brightWood, out _, out _);
            T(brightWood > dimWood, "zachowana kolejność jasności (słoje, krawędzie z gry)");
            T(GrafitLook(1f, "Brak", 1f).Vein == 0f && GrafitLook(1f, "Zlote", 1f).VeinR > GrafitLook(1f, "Zlote", 1f).VeinB, "żyłki: brak / złote");

            // Compares the formula and table paths over 86 synthetic pixels with varying detail
            // and vein bytes. Rounding the luminance to a table step may move a channel by at most
            // 2.
            float[] lut = Lut(0.45f, grafitLook);
            int worst = 0;
            for (int i = 0; i < 256; i += 3)
            {
                Recolor((byte)i, (byte)(255 - i), (byte)(i / 2), 0.45f, (byte)i, (byte)(i * 7 & 255), 0, grafitLook,
                    out byte r1, out byte g1, out byte b1);
                Recolor((byte)i, (byte)(255 - i), (byte)(i / 2), 0.45f, lut, (byte)i, (byte)(i * 7 & 255), 0, grafitLook,
                    out byte r2, out byte g2, out byte b2);
                worst = Math.Max(worst, Math.Max(Math.Abs(r1 - r2), Math.Max(Math.Abs(g1 - g2), Math.Abs(b1 - b2))));
            }
            T(worst <= 2, "tablica jasności = wzór (różnica " + worst + ")");

            // Picks the violet wood_roof entry as the thatch sample and the first grafit slate
            // roof as the slate sample; both default to All[0] if none is found.
            Entry thatchEntry = All[0];
            foreach (Entry e in All)
                if (e.Vanilla == "wood_roof") thatchEntry = e;
            Entry slateEntry = All[0];
            foreach (Entry e in All)
            {
                if (e.IsSlate)
                {
                    slateEntry = e;
                    break;
                }
            }
            T(ChooseKind(thatchEntry, "thatch_mat", "thatch_d") == Kind.Thatch && ChooseKind(thatchEntry, "wood_beam_mat", "wood_d") == Kind.Normal &&
                ChooseKind(thatchEntry, "mystery", "") == Kind.Thatch, "strzecha: słoma vs belki pod nią");
            T(ChooseKind(slateEntry, "darkwood_mat", "") == Kind.Slate && ChooseKind(All[0], "stone_mat", "") == Kind.Normal, "łupek tylko na gontach grafitu");
            // The slate sample is not grausten, while All[3] is.
            T(!slateEntry.IsGrausten && All[3].IsGrausten, "łupek zostaje drewnem w WearNTear (tylko grausten → kamień)");

            Look thatchLook = ThatchLook(1f);
            // Straw and its shadow through the thatch look: the straw must be clearly lighter,
            // slightly warm but still dark, and must not turn yellow.
            Recolor(190, 155, 80, 0.5882353f, 128, 0, 0, thatchLook, out byte strawR, out byte strawG, out byte strawB);
            Recolor(95, 75, 40, 0.5882353f, 128, 0, 0, thatchLook, out byte shadeR, out _, out _);
            T(strawR > shadeR + 25 && strawR + 5 >= strawB && strawR < 110,
                "strzecha: źdźbła wyraźnie jaśniejsze od cieni, lekko ciepłe, ale ciemne (" + strawR + "," + strawG + "," + strawB + ")");
            T(strawB > strawG - 10, "strzecha: wciąż fioletowa, nie żółta");

            Look slateLook = SlateLook(1f, "Srebrne", 0.75f);
            // A warm brown through the slate look must come out dark, with blue at least as high
            // as red.
            Recolor(110, 70, 40, 0.3529412f, 128, 0, 0, slateLook, out byte slateR, out byte slateG, out byte slateB);
            T(slateR < 70 && slateB >= slateR, "łupek: ciemny, zimny (" + slateR + "," + slateG + "," + slateB + ")");
            // The name-only rule keeps iron and metal materials and recolours wood and stone.
            T(SkipMaterial("iron_mat") && SkipMaterial("WoodIron_metal") && !SkipMaterial("wood_mat") && !SkipMaterial("stone_mat"), "żelazo bez przebarwienia");
            T(KGrafitOn.EndsWith("V1") && KFioletOn.EndsWith("V1") && KGrafitExtra.EndsWith("V1") && KFioletExtra.EndsWith("V1") &&
                KGrafitPer.EndsWith("V1") && KFioletPer.EndsWith("V1") && KGrafitBright.EndsWith("V1") && KFioletBright.EndsWith("V1") &&
                KVeins.EndsWith("V1") && KVeinStrength.EndsWith("V1") && KRipple.EndsWith("V1"), "klucze V1");

            // why lists every failure or, on success, the number of checks and entries.
            why = fail != 0 ? sb.ToString() : "ok (" + n + " sprawdzeń, " + All.Length + " elementów)";
            return fail == 0;
        }
    }
}
