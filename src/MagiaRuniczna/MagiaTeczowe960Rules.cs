/*
 * Static rules and data for the Jotun Tree and its wood: prefab names, localization text, growth
 * timings and heights, growth state keys, worldgen values, asset files, material-look numbers, and
 * a table of building pieces cloned from vanilla wooden pieces. Piece prefab names and token keys
 * are derived on demand from each table entry. Costs are converted in two steps, SwapWood first
 * and then PlainsCosts, which doubles the swapped wood and adds one extra late item. The only
 * mutable state is the per-frame material set behind FirstThisFrame, shared by every caller.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Rules and data for the Rainbow Tree: wood, sapling, tree growth, material look,
    /// and the wooden building pieces cloned from vanilla ones.
    /// </summary>
    internal static class MagiaTeczowe960Rules
    {
        internal const string LogPrefix = "Jotunowe drewno: ";
        // Folder holding the tree models and the wood textures.
        internal const string AssetDir = "assets/teczowe960";

        /// <summary>
        /// Entry.Prefab prepends this prefix and Entry.TokenKey strips exactly its length again, so
        /// changing it renames every piece prefab but leaves the token keys unchanged.
        /// </summary>
        internal const string Prefix = "MagiaRuniczna_Teczowe_";

        // ------- wood item (crafting material) -------
        internal const string DrewnoPrefab    = "MagiaRuniczna_TeczoweDrewno";
        internal const string DrewnoTokenKey  = "item_mr960_teczowe_drewno";
        /// <summary>
        /// The "$"-prefixed form is the localization token, while the bare key is what
        /// TokenKeysUnique checks for collisions; the same pattern is used for the sapling and the
        /// tree.
        /// </summary>
        internal const string DrewnoToken     = "$" + DrewnoTokenKey;
        internal const string DrewnoPl        = "Jotunowe drewno";
        internal const string DrewnoEn        = "Jotun Wood";
        internal const string DrewnoDescPl    = "Ciemne, opalizujące drewno z Jotunowego Drzewa. W nocy w słojach migoczą cienkie nitki światła.";
        internal const string DrewnoDescEn    = "Dark, iridescent wood from the Jotun Tree. At night, thin threads of light flicker in the grain.";

        // ------- sapling -------
        internal const string SadzonkaPrefab    = "MagiaRuniczna_SadzonkaTeczowa";
        internal const string SadzonkaTokenKey  = "item_mr960_sadzonka_teczowa";
        internal const string SadzonkaToken     = "$" + SadzonkaTokenKey;
        internal const string SadzonkaPl        = "Sadzonka Jotunowego Drzewa";
        internal const string SadzonkaEn        = "Jotun Tree Sapling";
        internal const string SadzonkaDescPl    = "Sadzonka Jotunowego Drzewa. Zasadź ją uprawiaczem; rośnie etapami do pełnego drzewa.";
        internal const string SadzonkaDescEn    = "A sapling of the Jotun Tree. Plant it with the cultivator; it grows in stages to a full tree.";
        internal const int    IdSadzonka        = 200;
        internal const float  BrewSec           = 180f;  // 3 min

        // ------- tree piece -------
        internal const string DrzewoPrefab      = "MagiaRuniczna_TeczoweDrzewo";
        internal const string DrzewoMlodePrefab = "MagiaRuniczna_TeczoweDrzewoMlode";
        internal const string DrzewoSadzonkaPrefab = "MagiaRuniczna_TeczoweDrzewoKiel";
        internal const string DrzewoTokenKey    = "piece_mr960_teczowe_drzewo";
        internal const string DrzewoToken       = "$" + DrzewoTokenKey;
        internal const string DrzewoPl          = "Jotunowe Drzewo";
        internal const string DrzewoEn          = "Jotun Tree";

        // ------- brewing / drops / growth -------
        internal const int    BrewMinLevel      = 1;
        internal const int    DropMlode         = 4;
        internal const int    DropDojrzale      = 12;
        internal const int    ChopToolTier      = 4;
        internal const float  GrowSecKiel       = 1800f; // 30 min
        internal const float  GrowSecMlode      = 1800f; // 30 min
        internal const float  ScaleKiel         = 0.18f;  // display scale during KIEŁ
        internal const float  ScaleMlode        = 0.42f;  // display scale during the young phase
        internal const float  ScaleDojrzale     = 1.0f;   // full size at mature
        // Natural height of the model at scale 1.
        internal const float  HeightBaseM       = 10.22f;
        /// <summary>
        /// Mature heights are clamped by ClampMatureHeight to the range from HeightMatureMinM to
        /// HeightMatureCapM. With HeightBaseM this gives world scales from about 2.15 (22 / 10.22)
        /// to about 2.74 (28 / 10.22).
        /// </summary>
        internal const float  HeightMatureMinM  = 22f;
        internal const float  HeightMatureMaxM  = 28f;
        internal const float  HeightMatureCapM  = 28f; // hard cap, never above 28 m

        // ------- growth zdo keys -------
        internal const string ZWild = "mr960_wild";
        internal const string ZSeeded = "mr960_seeded";
        internal const string ZStage = "mr960_stage";
        internal const string ZPlanted = "mr960_planted";
        internal const string ZHeight = "mr963_h";

        // ------- worldgen -------
        internal const float  VegMin = 0f;
        internal const float  VegGroupRadius = 0f;
        internal const int    VegGroupMin = 1;
        internal const int    VegGroupMax = 1;
        internal const float  VegChance = 0.04f;

        // ------- GLB files (one asset dir: assets/teczowe960) -------
        internal const string Lod0 = "MagiczneTeczoweDrzewo_LOD0.glb";
        internal const string Lod1 = "MagiczneTeczoweDrzewo_LOD1.glb";
        internal const string Lod2 = "MagiczneTeczoweDrzewo_LOD2.glb";
        internal const string Belka2 = "Belka_2m.glb";
        internal const string Belka4 = "Belka_4m.glb";
        internal const string BelkaSkos = "Belka_Skos.glb";

        // ------- wood textures -------
        internal const string TexAlbedo = "wood_iridescent_albedo.png";
        internal const string TexEmit = "wood_iridescent_emissive.png";
        internal const string TexNormal = "wood_iridescent_normal.png";
        internal const string TexRough = "wood_iridescent_roughness.png";
        internal const string TexLeaf = "foliage_maple.png";

        // Material tick throttling
        internal const float GlowTickSec   = 0.1f;   // HUE / x-scroll
        internal const float LeafTickSec   = 0.1f;   // maple leaf hue
        internal const float HueCycleSec   = 120f;   // one full spectrum pass (slow, calm drift)
        internal const float EmitFlickerMin = 0.75f; // EMISSION_FLICKER floor (night threads)
        internal const float EmitFlickerMax = 1.25f; // EMISSION_FLICKER ceiling
        internal const float EmitScrollMs  = 0.025f; // bark/glowylines -x scroll speed (slow drift)

        // ------- material look: LIGHT bark + DARK emissive threads -------
        internal const float WoodEmitDay     = 0.35f;
        internal const float WoodEmitNight    = 7.5f;  // HDR boost for subtle glowylines
        internal const float WoodBump         = 0.85f;
        internal const float WoodSmooth       = 0.38f;
        internal const float WoodEmitNightSubtle = 0.42f;
        internal const float NightThreadAdd      = 0.4f;
        internal const float TrunkAlbMul      = 0.82f; // darker wood
        internal const float TrunkAlbAdd      = 0f;
        internal const float LeafSat          = 0.8f;  // leaf hue saturation
        internal const float LeafValMin       = 0.72f;
        internal const float LeafValMax       = 0.95f;
        internal const float LeafEmitDay      = 0.7f;
        internal const float LeafEmitNight    = 2.2f;

        // Glow poll
        internal const float GlowHz           = 10f;
        internal const float GlowNear         = 6f;
        internal const float GlowFar          = 42f;
        internal const float GlowRange        = 16f;
        // Intensity: day → distance-driven low; night → brighter
        internal const float GlowDayNear      = 1.45f;
        internal const float GlowDayFar       = 0.07f;
        internal const float GlowNightNear    = 2.6f;
        internal const float GlowNightFar     = 0.16f;

        // ------- building piece description -------
        internal const string DescKey = "piece_mr960_desc";
        internal const string DescPl = "Budulec z Jotunowego drewna. Ciemne, opalizujące słoje; w nocy migoczą cienkie nitki światła.";
        internal const string DescEn = "Building pieces of Jotun Wood. Dark iridescent grain; at night thin threads of light flicker.";
        /// <summary>
        /// PlainsCosts multiplies every swapped wood amount by this, so 4 Wood becomes 8 of the
        /// Jotun wood item.
        /// </summary>
        internal const int WoodCostMul = 2;

        /// <summary>
        /// PlainsCosts appends LateExtraN of this item with Recover set, but only when the swapped
        /// list does not already contain it.
        /// </summary>
        internal const string LateExtra = "BlackMetal";
        internal const int LateExtraN = 1;

        /// <summary>
        /// Both conditions must hold: an object that is not visible never reports due, however
        /// overdue it is, and now equal to next already counts as due.
        /// </summary>
        internal static bool TickDue(float now, float next, bool visible)
        {
            return visible && now >= next;
        }

        /// <summary>Skip duplicate per-renderer writes to the same Material this frame.</summary>
        private static int s_matFrame = -1;
        /// <summary>
        /// Holds the material ids already handled during s_matFrame; it is static, so all renderers
        /// share one set.
        /// </summary>
        private static readonly HashSet<int> s_matDone = new HashSet<int>();

        /// <summary>
        /// A frame number different from the stored one clears the set first, and then Add reports
        /// whether the id is new for that frame. Example: frame 10 with ids 5, 5, 7 gives true,
        /// false, true; frame 11 with id 5 gives true again. Any change of frame number resets the
        /// set, including a smaller number. Because s_matFrame starts at -1, the first call always
        /// resets.
        /// </summary>
        internal static bool FirstThisFrame(int matId, int frame)
        {
            if (frame != s_matFrame)
            {
                s_matFrame = frame;
                s_matDone.Clear();
            }
            return s_matDone.Add(matId);
        }

        /// <summary>
        /// One building piece: the vanilla piece to clone, Polish and English display names, and
        /// for twisted beams the GLB mesh that supplies the shape.
        /// </summary>
        internal struct Entry
        {
            internal string Vanilla;
            internal string Pl;
            internal string En;
            /// <summary>Non-empty = use this GLB mesh (e.g. twisted beams); empty = v.Vanilla.</summary>
            internal string CustomMesh;
            /// <summary>Twisted beam built from CustomMesh.</summary>
            internal bool Twisted;
            /// <summary>
            /// Twisted entries are named after their mesh file rather than their clone source.
            /// "Belka_2m.glb" gives "MagiaRuniczna_Teczowe_Belka_2m", and "woodwall" gives
            /// "MagiaRuniczna_Teczowe_woodwall". This keeps a twisted beam distinct from the plain
            /// entry that clones the same vanilla piece.
            /// </summary>
            internal string Prefab { get { return MagiaTeczowe960Rules.Prefix + (Twisted ? CustomMesh.Replace(".glb", "") : Vanilla); } }
            /// <summary>
            /// Strips the prefix from Prefab, lowercases the rest and turns dots into underscores.
            /// "wood_wall_log_4x0.5" becomes "piece_mr960_wood_wall_log_4x0_5", and
            /// "Belka_Skos.glb" becomes "piece_mr960_belka_skos".
            /// </summary>
            internal string TokenKey { get { return "piece_mr960_" + Prefab.Substring(MagiaTeczowe960Rules.Prefix.Length).ToLowerInvariant().Replace('.', '_'); } }
            internal string Token { get { return "$" + TokenKey; } }
        }

        /// <summary>
        /// A recipe requirement as an item name, amount and recover flag. Because it is a struct,
        /// reading it from a list gives a copy, and changes must be written back.
        /// </summary>
        internal struct Req
        {
            internal string Item;
            internal int Amount;
            internal bool Recover;
        }

        /// <summary>
        /// The three T entries reuse the vanilla names of the wood_beam, darkwood_beam4x4 and
        /// wood_beam_45 entries as clone sources. Their mesh-based names still give distinct
        /// prefabs and token keys, which TokenKeysUnique confirms.
        /// </summary>
        internal static readonly Entry[] Pieces = new[]
        {
            // flat
            E("wood_floor", "Jotunowa podłoga 2×2", "Jotun wood floor 2x2"),
            E("wood_floor_1x1", "Jotunowa podłoga 1×1", "Jotun wood floor 1x1"),
            // walls / misc panels
            E("woodwall", "Jotunowa ściana 2×2", "Jotun wood wall 2x2"),
            E("wood_wall_half", "Jotunowa ściana 2×1", "Jotun wood wall half"),
            E("wood_wall_quarter", "Jotunowa ściana 1×1", "Jotun wood wall 1x1"),
            E("wood_wall_roof_a", "Jotunowa ściana 26°", "Jotun wood wall 26"),
            E("wood_wall_roof_upsidedown", "Jotunowa ściana 26° (odwrócona)", "Jotun wood wall 26 inverted"),
            E("wood_window", "Jotunowa okiennica", "Jotun wood shutter"),
            E("wood_door", "Jotunowe drzwi", "Jotun wood door"),
            E("wood_gate", "Jotunowa brama", "Jotun wood gate"),
            E("darkwood_gate", "Jotunowa brama duża", "Jotun wood large gate"),
            E("darkwood_arch", "Jotunowy łuk", "Jotun wood arch"),
            E("wood_stair", "Jotunowe schody", "Jotun wood stairs"),
            E("wood_stepladder", "Jotunowa drabina", "Jotun wood ladder"),
            // beams
            E("wood_beam_1", "Jotunowa belka 1 m", "Jotun wood beam 1m"),
            E("wood_beam", "Jotunowa belka 2 m", "Jotun wood beam 2m"),
            E("darkwood_beam4x4", "Jotunowa belka 4 m", "Jotun wood beam 4m"),
            E("wood_beam_26", "Jotunowa belka 26°", "Jotun wood beam 26"),
            E("wood_beam_45", "Jotunowa belka 45°", "Jotun wood beam 45"),
            // poles
            E("wood_pole", "Jotunowy słup 1 m", "Jotun wood pole 1m"),
            E("wood_pole2", "Jotunowy słup 2 m", "Jotun wood pole 2m"),
            E("darkwood_pole4", "Jotunowy słup 4 m", "Jotun wood pole 4m"),
            // fences / roof pieces
            E("wood_fence", "Jotunowa balustrada", "Jotun wood railing"),
            E("wood_fence_gate", "Jotunowa furtka", "Jotun wood railing gate"),
            E("darkwood_roof", "Jotunowy dach 26°", "Jotun wood roof 26"),
            E("darkwood_roof_45", "Jotunowy dach 45°", "Jotun wood roof 45"),
            E("darkwood_roof_top", "Jotunowa kalenica 26°", "Jotun wood ridge 26"),
            E("darkwood_roof_top_45", "Jotunowa kalenica 45°", "Jotun wood ridge 45"),
            E("darkwood_roof_icorner", "Jotunowy narożnik wewn. 26°", "Jotun wood inner corner 26"),
            E("darkwood_roof_icorner_45", "Jotunowy narożnik wewn. 45°", "Jotun wood inner corner 45"),
            E("darkwood_roof_ocorner", "Jotunowy narożnik zewn. 26°", "Jotun wood outer corner 26"),
            E("darkwood_roof_ocorner_45", "Jotunowy narożnik zewn. 45°", "Jotun wood outer corner 45"),
            // core-wood ("Log ...") pieces
            E("wood_pole_log", "Jotunowy słup z bala 2 m", "Jotun core-wood pole 2m"),       // "Log pole 2m"
            E("wood_pole_log_4", "Jotunowy słup z bala 4 m", "Jotun core-wood pole 4m"),   // "Log pole 4m"
            E("wood_wall_log", "Jotunowa belka z bala 2 m", "Jotun core-wood beam 2m"),     // "Log beam 2 m"
            E("wood_wall_log_4x0.5", "Jotunowa belka z bala 4 m", "Jotun core-wood beam 4m"), // "Log beam 4m"
            E("wood_log_26", "Jotunowa belka z bala 26°", "Jotun core-wood beam 26"),       // "Log beam 26"
            E("wood_log_45", "Jotunowa belka z bala 45°", "Jotun core-wood beam 45"),       // "Log beam 45"
            // Custom twisted beams (Belka_2m / Belka_4m / Belka_Skos).
            T("Belka_2m.glb", "wood_beam", "Jotunowa belka skręcona 2 m", "Jotun twisted beam 2m"),
            T("Belka_4m.glb", "darkwood_beam4x4", "Jotunowa belka skręcona 4 m", "Jotun twisted beam 4m"),
            T("Belka_Skos.glb", "wood_beam_45", "Jotunowa belka skręcona skośna", "Jotun twisted beam diagonal"),
        };

        /// <summary>
        /// Leaves CustomMesh null and Twisted false, so Prefab falls back to the vanilla name.
        /// </summary>
        private static Entry E(string vanilla, string pl, string en)
        {
            return new Entry { Vanilla = vanilla, Pl = pl, En = en };
        }

        /// <summary>
        /// The mesh file comes first and the vanilla piece to clone second; swapping them would put
        /// the clone source into the prefab name.
        /// </summary>
        private static Entry T(string mesh, string clone, string pl, string en)
        {
            return new Entry { Vanilla = clone, Pl = pl, En = en, CustomMesh = mesh, Twisted = true };
        }

        /// <summary>True for the floor tile pieces.</summary>
        internal static bool IsWoodTile(string vanilla)
        {
            // Null or empty input returns false. The comparison below is exact and case-sensitive,
            // unlike IsWoodItem.
            if (string.IsNullOrEmpty(vanilla))
            {
                return false;
            }
            return vanilla == "wood_floor" || vanilla == "wood_floor_1x1";
        }

        // Exact item names counted as wood.
        internal static readonly string[] WoodItems = { "Wood", "FineWood", "RoundLog", "ElderBark" };

        /// <summary>
        /// Matches whole names with ordinal, case-insensitive comparison, so "wood" and "FINEWOOD"
        /// count, while "Wood2" or an empty name do not.
        /// </summary>
        internal static bool IsWoodItem(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            for (var i = 0; i < WoodItems.Length; i++)
            {
                if (string.Equals(name, WoodItems[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Map requirement items Wood/FineWood/RoundLog/ElderBark → MagiaRuniczna_TeczoweDrewno (non-wood items unchanged).</summary>
        internal static List<Req> SwapWood(List<Req> src)
        {
            // Builds a new list, and every Req is copied, so the caller's list is left unchanged.
            // Output order and count match the input.
            var outReqs = new List<Req>(src.Count);
            for (var i = 0; i < src.Count; i++)
            {
                var r = src[i];
                if (IsWoodItem(r.Item))
                {
                    // Only the item name changes; Amount and Recover stay the same. Several wood
                    // kinds are not merged: Wood 4 plus FineWood 2 gives two separate Jotun wood
                    // requirements of 4 and 2.
                    r.Item = MagiaTeczowe960Rules.DrewnoPrefab;
                }
                outReqs.Add(r);
            }
            return outReqs;
        }

        /// <summary>Late-tier costs: wood swapped and multiplied, plus one extra late item if missing.</summary>
        internal static List<Req> PlainsCosts(List<Req> src)
        {
            // Swapping happens first, so the multiplier below sees every original wood kind under
            // the single Jotun wood name.
            var outReqs = SwapWood(src);
            for (var i = 0; i < outReqs.Count; i++)
            {
                var r = outReqs[i];
                if (r.Item == DrewnoPrefab)
                {
                    // The floor of 1 keeps a zero or negative amount from producing a free
                    // requirement: 0 becomes 1, and 3 becomes 6.
                    r.Amount = Math.Max(1, r.Amount * WoodCostMul);
                    // The write-back is needed because r is a struct copy; without it the doubled
                    // amount would be lost.
                    outReqs[i] = r;
                }
            }
            // This check runs on the swapped list. An existing LateExtra requirement keeps its own
            // amount and is not raised by LateExtraN.
            var hasExtra = false;
            for (var i = 0; i < outReqs.Count; i++)
            {
                if (outReqs[i].Item == LateExtra)
                {
                    hasExtra = true;
                    break;
                }
            }
            if (!hasExtra)
            {
                // The extra item is appended after all converted requirements.
                outReqs.Add(new Req { Item = LateExtra, Amount = LateExtraN, Recover = true });
            }
            return outReqs;
        }

        /// <summary>
        /// Values below the minimum are raised and values above the cap are lowered: 15 becomes 22,
        /// 25 stays 25, and 30 becomes 28. NaN fails both comparisons and is returned unchanged.
        /// </summary>
        internal static float ClampMatureHeight(float h)
        {
            if (h < HeightMatureMinM)
            {
                h = HeightMatureMinM;
            }
            if (h > HeightMatureCapM)
            {
                h = HeightMatureCapM;
            }
            return h;
        }

        /// <summary>
        /// Turns a wanted mature height into a uniform scale relative to the model's natural
        /// height. Example: 25 m gives 25 / 10.22, about 2.45.
        /// </summary>
        internal static float MatureWorldScale(float heightM)
        {
            return ClampMatureHeight(heightM) / HeightBaseM;
        }

        /// <summary>
        /// One set holds both token keys and prefab names, so a token key that equals any prefab
        /// name also fails. The method returns false at the first repeat and finally adds the four
        /// standalone keys. Since TokenKey lowercases, two entries whose names differ only in case
        /// would collide.
        /// </summary>
        internal static bool TokenKeysUnique()
        {
            var seen = new HashSet<string>();
            foreach (var entry in Pieces)
            {
                if (!seen.Add(entry.TokenKey) || !seen.Add(entry.Prefab))
                {
                    return false;
                }
            }
            return seen.Add(DrewnoTokenKey) && seen.Add(SadzonkaTokenKey) && seen.Add(DrzewoTokenKey) && seen.Add(DescKey);
        }

        /// <summary>
        /// BrewIng and BrewN are parallel arrays paired by index (BlackMetal 2, FineWood 8, Barley
        /// 4, Cloudberry 2), so both must keep the same length and order.
        /// </summary>
        internal static readonly string[] BrewIng = { "BlackMetal", "FineWood", "Barley", "Cloudberry" };
        internal static readonly int[] BrewN = { 2, 8, 4, 2 };
    }
}
