/*
 * Smoke checks for the amulet core. IronOk and PendantOk first test the pure data of one amulet
 * kind: kind detection, charge clamped to capacity, tooltip text, recipes and rune/kind packing.
 * Only when that data passes and the kind is registered do they inspect the built prefab, worn
 * model, glow material and icon. PourGateOk tests the pour gate rule, the Pour methods of four
 * caster types, and that a local player without the book cannot pour. Besides its bool result,
 * each amulet check stores a core verdict, and IronOk also a reason, in the static fields below.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// Smoke autotest rdzenia — amulety (naszyjnik z żelaza, wisior), bramka wlewania
    /// oraz pomocnicze sprawdzenia typów run.
    /// </summary>
    internal static partial class MagiaSmokeTest
    {
        internal static bool SmokeNaSerwerze = false;
        private static readonly List<string> s_failed = new List<string>();
        internal static string LastResizeDbg = "";
        /// <summary>
        /// Namespaces that NoRuneCopies searches; a type name found under any of these 18 counts as
        /// a copy.
        /// </summary>
        private static readonly string[] s_runeNamespaces = new string[] {
            "RuneOfLight", "RuneOfCalming", "RuneOfDanceMacabre", "RuneOfShelter", "RuneOfHealing", "RuneOfIsaz",
            "RuneOfJeran", "RuneOfEihwaz", "RuneOfKenaz", "RuneOfRaidho", "RuneOfFehu", "RuneOfTiwaz",
            "RuneOfAnsuz", "RuneOfAlgiz", "RuneOfMannaz", "RuneOfUruz", "RuneOfThurisaz", "RuneOfNaudiz"
        };
        /// <summary>
        /// Human-readable reason for the last IronOk failure, left empty when the data part passes.
        /// </summary>
        private static string s_ironWhy = "";
        /// <summary>
        /// Core verdicts kept apart from the return value: they ignore the emission colour
        /// thresholds that the return value also requires.
        /// </summary>
        private static bool s_ironCore = true;
        private static bool s_pendCore = true;

        // ---- II.2c smoke: oficjalny Iron, 200/200, boot, model i panel ----
        private static bool IronOk() {
            // Any exception becomes a failed check with the exception type name as the reason.
            try {
                // Bare items carrying only a shared name, so the amulet helpers have nothing else
                // to judge them by.
                ItemDrop.ItemData iron = new ItemDrop.ItemData {
                    m_shared = new ItemDrop.ItemData.SharedData {
                        m_name = "$item_magiaruniczna_naszyjnik_zelazo"
                    }
                };
                ItemDrop.ItemData pendant = new ItemDrop.ItemData {
                    m_shared = new ItemDrop.ItemData.SharedData {
                        m_name = "$item_magiaruniczna_wisior"
                    }
                };
                ItemDrop.ItemData amulet = new ItemDrop.ItemData {
                    m_shared = new ItemDrop.ItemData.SharedData {
                        m_name = "$item_magiaruniczna_amulet"
                    }
                };
                // Each item is stamped with charge 999, and the checks below expect 200, 150 and
                // 100, so the charge must be clamped to the capacity of its kind.
                MagiaAmulet.Stamp(iron, 0, "Naszyjnik", 999f);
                MagiaAmulet.Stamp(pendant, 0, "Wisior", 999f);
                MagiaAmulet.Stamp(amulet, 0, "Amulet", 999f);
                List<KeyValuePair<string, int>> recipe = MagiaAmulet.RecipeFor(3, (MagiaRuneId)0);

                // Kind codes used throughout: 3 is the iron necklace, 1 the pendant, 0 the plain
                // amulet. The iron recipe (3 Iron, 1 SurtlingCore, 2 Crystal) is checked only
                // while iron is enabled. Packing rune 10 with kind 3 must unpack back to 10 and 3.
                // The config entry must use key NaszyjnikZelazoV1 and default to true.
                bool core = MagiaAmulet.IsAmulet(iron) && MagiaAmulet.IsIron(iron) && !MagiaAmulet.IsIron(pendant) && !MagiaAmulet.IsIron(amulet)
                    && !MagiaAmulet.IsPendant(iron)
                    && MagiaAmulet.KindOf(iron) == 3 && MagiaAmulet.KindOf(pendant) == 1 && MagiaAmulet.KindOf(amulet) == 0
                    && Mathf.Approximately(MagiaAmulet.ChargeOf(iron), 200f) && Mathf.Approximately(MagiaAmulet.ChargeOf(pendant), 150f) && Mathf.Approximately(MagiaAmulet.ChargeOf(amulet), 100f)
                    && MagiaAmulet.TooltipLines(iron).Contains("200 / 200")
                    && MagiaAmulet.CapacityFor(3) == 200f && MagiaAmulet.CapacityFor(1) == 150f && MagiaAmulet.CapacityFor(0) == 100f
                    && (!MagiaAmulet.IronEnabled
                        || (recipe != null && recipe.Count == 3
                            && recipe[0].Key == "Iron" && recipe[0].Value == 3
                            && recipe[1].Key == "SurtlingCore" && recipe[1].Value == 1
                            && recipe[2].Key == "Crystal" && recipe[2].Value == 2))
                    && MagiaAmulet.RefundRecipeFor(3, MagiaRuneId.Fehu) != null
                    && MagiaAmulet.RecipeFor(1, (MagiaRuneId)0)[0].Key == "Bronze"
                    && MagiaAmulet.RecipeFor(0, (MagiaRuneId)0)[0].Key == "Resin"
                    && MagiaAmulet.UnpackKind(MagiaAmulet.PackRuneKind(10, 3)) == 3
                    && MagiaAmulet.UnpackRune(MagiaAmulet.PackRuneKind(10, 3)) == 10
                    && MagiaAmulet.UnpackKind(MagiaAmulet.PackRuneKind(10, 1)) == 1
                    && MagiaAmulet.UnpackKind(MagiaAmulet.PackRuneKind(10, 0)) == 0
                    && MagiaAmulet.PrefabFor(3) == "MagiaRuniczna_NaszyjnikZelazo"
                    && MagiaAmulet.KindName(3) == "Naszyjnik z żelaza"
                    && MagiaAmulet.IronCfg != null
                    && MagiaAmulet.IronCfg.Definition.Key == "NaszyjnikZelazoV1"
                    && (bool)MagiaAmulet.IronCfg.DefaultValue;

                s_ironCore = core;
                s_ironWhy = core ? "" : "dane (pojemność/przepis/klucz)";
                // Prefab and model checks run only with passing data and a registered iron item.
                // Otherwise the result is true only when the data passes and neither iron nor
                // pendant is registered, so iron missing with the pendant present fails.
                if (!core || !MagiaAmulet.IronRegistered) {
                    return core && !MagiaAmulet.IronRegistered && !MagiaAmulet.PendantRegistered;
                }

                // With no ObjectDB, the prefab is null and prefabOk ends up false instead of
                // throwing.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_NaszyjnikZelazo") : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Worn templates are indexed by kind code, so index 3 is the iron necklace.
                GameObject wornTemplate = MagiaAmuletWear.Templates[3];
                MeshFilter meshFilter = wornTemplate != null ? wornTemplate.GetComponentInChildren<MeshFilter>(true) : null;
                // A missing material or one without _Emission yields black, which fails the red
                // threshold below.
                Color glow = MagiaAmulet.NLitMat != null && MagiaAmulet.NLitMat.HasProperty("_Emission") ? MagiaAmulet.NLitMat.GetColor("_Emission") : Color.black;

                // prefabOk also requires the pendant to be registered, because iron is expected to
                // appear only alongside it.
                bool prefabOk = drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
                    && prefab.GetComponent<MagiaAmuletGround>() != null && MagiaAmulet.PendantRegistered;
                // The worn mesh must be 0.07 m tall within 0.01 m and have exactly two submeshes.
                bool modelOk = meshFilter != null && meshFilter.sharedMesh != null
                    && Mathf.Abs(meshFilter.sharedMesh.bounds.size.y - 0.07f) < 0.01f
                    && meshFilter.sharedMesh.subMeshCount == 2;
                MagiaAmuletWorn worn = wornTemplate != null ? wornTemplate.GetComponent<MagiaAmuletWorn>() : null;
                // Glow needs more than 20 glowing triangles and an emission red channel above 0.6.
                bool glowOk = MagiaAmulet.IronGlowTris > 20 && glow.r > 0.6f && worn != null && worn.Kind == 3;
                bool iconOk = MagiaRuneStationPanel.IronIcon() != null;

                // Same as the return value except for the emission colour test, so a wrong colour
                // alone leaves s_ironCore true.
                s_ironCore = prefabOk & modelOk & iconOk && MagiaAmulet.IronGlowTris > 20 && worn != null && worn.Kind == 3;
                // The reason string is built only on failure, e.g. "prefab True, model 0.070 m/2
                // podsiatki, blask 24 tr./r=0.50, noszony True, ikona True".
                if (!(prefabOk & modelOk & glowOk & iconOk)) {
                    string model;
                    if (meshFilter == null || meshFilter.sharedMesh == null) {
                        model = "brak";
                    } else {
                        model = meshFilter.sharedMesh.bounds.size.y.ToString("0.000", CultureInfo.InvariantCulture) + " m/" + meshFilter.sharedMesh.subMeshCount + " podsiatki";
                    }
                    s_ironWhy = "prefab " + prefabOk + ", model " + model
                        + ", blask " + MagiaAmulet.IronGlowTris + " tr./r=" + glow.r.ToString("0.00", CultureInfo.InvariantCulture)
                        + ", noszony " + (worn != null) + ", ikona " + iconOk;
                }
                return prefabOk & modelOk & glowOk & iconOk;
            } catch (Exception ex) {
                // An exception marks both the core verdict and the reason.
                s_ironCore = false;
                s_ironWhy = "wyjątek " + ex.GetType().Name;
                MagiaLog.Site("MagiaSmokeTest.IronOk", ex);
                return false;
            }
        }

        // ---- II.9 smoke: błyszczący wisiorek, 150/150 ----
        private static bool PendantOk() {
            // Same layout as IronOk for kind 1, without the reason string.
            try {
                ItemDrop.ItemData pendant = new ItemDrop.ItemData {
                    m_shared = new ItemDrop.ItemData.SharedData {
                        m_name = "$item_magiaruniczna_wisior"
                    }
                };
                ItemDrop.ItemData amulet = new ItemDrop.ItemData {
                    m_shared = new ItemDrop.ItemData.SharedData {
                        m_name = "$item_magiaruniczna_amulet"
                    }
                };
                MagiaAmulet.Stamp(pendant, 0, "Wisior", 999f);
                MagiaAmulet.Stamp(amulet, 0, "Amulet", 999f);
                // Expected pendant recipe: 2 Bronze, 1 SurtlingCore, 1 Crystal.
                List<KeyValuePair<string, int>> recipe = MagiaAmulet.RecipeFor(1, (MagiaRuneId)0);

                // Besides the data, the stamped pendant must count as lit for its rune and charge,
                // and the hover line for 150 charge must read "150 / 150".
                bool core = MagiaAmulet.IsAmulet(pendant) && MagiaAmulet.IsPendant(pendant) && !MagiaAmulet.IsPendant(amulet)
                    && Mathf.Approximately(MagiaAmulet.ChargeOf(pendant), 150f) && Mathf.Approximately(MagiaAmulet.ChargeOf(amulet), 100f)
                    && MagiaAmulet.TooltipLines(pendant).Contains("150 / 150") && MagiaAmulet.TooltipLines(amulet).Contains("100 / 100")
                    && recipe != null && recipe.Count == 3
                    && recipe[0].Key == "Bronze" && recipe[0].Value == 2
                    && recipe[1].Key == "SurtlingCore" && recipe[1].Value == 1
                    && recipe[2].Key == "Crystal" && recipe[2].Value == 1
                    && MagiaAmulet.RecipeFor(1, (MagiaRuneId)10) != null
                    && MagiaAmulet.RecipeFor(0, (MagiaRuneId)0)[0].Key == "Resin"
                    && MagiaAmulet.UnpackKind(MagiaAmulet.PackRuneKind(10, 1)) == 1
                    && MagiaAmulet.UnpackRune(MagiaAmulet.PackRuneKind(10, 1)) == 10
                    && MagiaAmulet.UnpackKind(MagiaAmulet.PackRuneKind(10, 0)) == 0
                    && MagiaAmuletWear.Lit(true, MagiaAmulet.RuneOf(pendant), MagiaAmulet.ChargeOf(pendant))
                    && MagiaAmuletCharge.HoverLine(150f, false, MagiaAmulet.CapacityOf(pendant)).Contains("150 / 150");

                s_pendCore = core;
                // Unlike IronOk, an unregistered pendant passes on data alone.
                if (!core || !MagiaAmulet.PendantRegistered) {
                    return core;
                }

                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Wisior") : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                GameObject wornTemplate = MagiaAmuletWear.Templates[1];
                MeshFilter meshFilter = wornTemplate != null ? wornTemplate.GetComponentInChildren<MeshFilter>(true) : null;
                Color glow = MagiaAmulet.PLitMat != null && MagiaAmulet.PLitMat.HasProperty("_Emission") ? MagiaAmulet.PLitMat.GetColor("_Emission") : Color.black;

                // The worn template is dereferenced only after meshFilter is known non-null, which
                // implies the template exists.
                bool built = drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
                    && prefab.GetComponent<MagiaAmuletGround>() != null
                    && meshFilter != null && meshFilter.sharedMesh != null
                    && Mathf.Abs(meshFilter.sharedMesh.bounds.size.y - 0.07f) < 0.01f
                    && meshFilter.sharedMesh.subMeshCount == 2
                    && MagiaAmulet.PendantGlowTris > 20
                    && wornTemplate.GetComponent<MagiaAmuletWorn>().Kind == 1
                    && MagiaRuneStationPanel.PendantIcon() != null;

                s_pendCore = built;
                // The pendant glow must be warm: red above 0.6, green above 0.4, and blue below
                // green.
                return built && glow.r > 0.6f && glow.g > 0.4f && glow.b < glow.g;
            } catch (Exception ex) {
                s_pendCore = false;
                MagiaLog.Site("MagiaSmokeTest.PendantOk", ex);
                return false;
            }
        }

        // ---- Wspólny runtime: czysta bramka pourable, Ingwaz/Dagaz/Laguz/Gebo ----
        private static bool PourGateOk(StringBuilder sb) {
            // Rule passes only when its first flag is true and all four others are false; a null
            // player is never allowed.
            bool rule = MagiaPourGate.Rule(true, false, false, false, false)
                && !MagiaPourGate.Rule(false, false, false, false, false)
                && !MagiaPourGate.Rule(true, true, false, false, false)
                && !MagiaPourGate.Rule(true, false, true, false, false)
                && !MagiaPourGate.Rule(true, false, false, true, false)
                && !MagiaPourGate.Rule(true, false, false, false, true)
                && !MagiaPourGate.Allowed(null);
            // Non-public instance methods count, so a private Pour satisfies the check, but a
            // static one would not.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            bool casters = typeof(RuneOfIngwaz.IngwazCaster).GetMethod("Pour", flags) != null
                && typeof(RuneOfDagaz.DagazCaster).GetMethod("Pour", flags) != null
                && typeof(RuneOfLaguz.LaguzCaster).GetMethod("Pour", flags) != null
                && typeof(RuneOfGebo.GeboCaster).GetMethod("Pour", flags) != null;
            // Without a local player the book check is skipped and counts as passed.
            Player player = Player.m_localPlayer;
            bool noBook = true;
            // With the book not equipped, both the gate and circle pouring must refuse.
            if (player != null && !MagiaBookAccess.IsBookEquipped(player)) {
                RuneCircleCore.CircleKind kind;
                int index;
                noBook = !MagiaPourGate.Allowed(player) && !MagiaCirclePour.TryGetPourable(player, out kind, out index);
            }
            // A diagnostic line is appended to the report only when a part fails.
            if (!(rule & casters & noBook)) {
                sb.Append("  bramka wlewania: reguła " + rule + ", 4 runy " + casters + ", bez Księgi " + noBook + "\n");
            }
            return rule & casters & noBook;
        }

        private static bool MagiaCirclePourExists() {
            try {
                // GetMethod by name sees public methods only; overloads sharing the name throw
                // AmbiguousMatchException, which is caught here as a failure.
                return typeof(MagiaCirclePour).GetMethod("IsAimingPourTarget") != null;
            } catch (Exception ex) {
                MagiaLog.Site("MagiaSmokeTest.Runes.LR#L403", ex);
                return false;
            }
        }

        /// <summary>
        /// True when the type name resolves in none of the listed rune namespaces.
        /// </summary>
        private static bool NoRuneCopies(string typeName) {
            foreach (string ns in s_runeNamespaces) {
                if (FindType(ns + "." + typeName) != null) {
                    return false;
                }
            }
            return true;
        }

        private static bool PoolHoverDedupTest() {
            // An existing Jeran hint is left untouched, and the check only confirms that the Jeran
            // kind maps to that hint id.
            if (MagiaHintHud.Has("RuneOfJeran")) {
                return MagiaPoolHover.OwnHintId(RuneCircleCore.CircleKind.Jeran) == "RuneOfJeran";
            }
            // Otherwise a temporary hint is set, looked up through the id that the pool hover
            // uses, then cleared and confirmed gone.
            MagiaHintHud.Set("RuneOfJeran", "test", 1f);
            bool shown = MagiaHintHud.Has(MagiaPoolHover.OwnHintId(RuneCircleCore.CircleKind.Jeran));
            MagiaHintHud.Clear("RuneOfJeran");
            return shown && !MagiaHintHud.Has("RuneOfJeran");
        }

        private static Character CharacterPrefab(ZNetScene scene, string name) {
            // A null scene or unknown prefab name yields null rather than an exception.
            GameObject prefab = scene != null ? scene.GetPrefab(name) : null;
            if (prefab == null) {
                return null;
            }
            return prefab.GetComponent<Character>();
        }

        /// <summary>
        /// Absolute tolerance of 0.0001, so 0.99995 matches 1 but 0.9998 does not.
        /// </summary>
        internal static bool Approx(float a, float b) {
            return Mathf.Abs(a - b) < 0.0001f;
        }

        internal static bool HasMethods(Type type, string[] names) {
            // DeclaredOnly skips inherited methods; a name matches whatever its overloads or
            // static-ness.
            MethodInfo[] methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return names.All(n => methods.Any(m => m.Name == n));
        }
    }
}
