/*
 * Smoke checks that drive parts of the mod's logic with fixed inputs and return true only when
 * every expected value holds. Each method builds its own small inputs: screen points, throwaway
 * GameObjects, bare ItemData instances or a ZPackage. It calls the code under test directly and
 * combines the results into one bool, usually with &= so that every check runs. Most methods catch
 * any exception, report it through MagiaLog.Site under their own label and return false. Methods
 * that create GameObjects destroy them in finally. Several checks only confirm, through Harmony or
 * reflection, that patches or members exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        /// <summary>
        /// Checks four things in sequence: screen-to-plane mapping, the two-bone IK solver, the
        /// sketch packet round trip and resampling. It then confirms that Player.Awake carries this
        /// mod's Harmony patch. Every sub-result is logged before the combined value is returned.
        /// </summary>
        private static bool DrawSketchOk()
        {
            // Collects each GameObject created here so the finally block destroys them even when
            // an assertion fails or a call throws.
            var tmp = new List<GameObject>();
            try
            {
                // Averaging the three points gives ((100+900+500)/3, (100+500+300)/3) = (500,
                // 300), which is the centre passed below.
                var pts = new List<Vector2>
                {
                    new Vector2(100f, 100f), new Vector2(900f, 500f), new Vector2(500f, 300f),
                };
                var plane = new List<Vector2>();
                // Because the centre equals the points' mean, centroidUv must come back near zero.
                MagiaDrawSketch.MapToPlane(pts, new Vector2(500f, 300f), 100f, plane, out var centroidUv);
                // The second point lies 400 px right of the centre, the farthest in x. It is
                // expected to land at exactly 0.175, the bound every point is checked against
                // next.
                bool ok = plane.Count == 3
                          && Mathf.Abs(plane[1].x - 0.175f) < 0.001f
                          && plane[0].y > 0f && plane[1].y < 0f          // Unity y rośnie w górę, UV w dół
                          && centroidUv.sqrMagnitude < 1e-6f;
                // The 1e-4 slack keeps a point that lands on the ±0.175 edge from failing on float
                // rounding.
                foreach (var p in plane) ok &= Mathf.Abs(p.x) <= 0.175f + 1e-4f
                                               && Mathf.Abs(p.y) <= 0.175f + 1e-4f;

                // IK solver: ramię z dwóch ogniw.
                var shoulder = new GameObject("smk_a"); var elbow = new GameObject("smk_b");
                // Builds a chain: shoulder at the world origin, elbow 0.3 below it and hand 0.28
                // below the elbow, for a total reach of 0.58.
                var hand = new GameObject("smk_c");
                tmp.Add(shoulder); tmp.Add(elbow); tmp.Add(hand);
                // SetParent with false keeps the local offsets, so the lengths set next are bone
                // lengths.
                elbow.transform.SetParent(shoulder.transform, false);
                elbow.transform.localPosition = new Vector3(0f, -0.3f, 0f);
                hand.transform.SetParent(elbow.transform, false);
                hand.transform.localPosition = new Vector3(0f, -0.28f, 0f);
                // The target's distance from the shoulder is sqrt(0.0625+0.01+0.09) ≈ 0.403,
                // inside the 0.58 reach, so the solver can land the hand on it.
                var target = new Vector3(0.25f, 0.1f, 0.3f);
                MagiaDrawSketch.SolveTwoBone(shoulder.transform, elbow.transform, hand.transform,
                    target, new Vector3(0.2f, -0.4f, 0f));
                // Reads the hand's world position after solving and requires it to be within 1 cm
                // of the target.
                bool ik1 = Vector3.Distance(hand.transform.position, target) < 0.01f;

                // Pakiet po sieci: zapis i odczyt szkicu.
                var z = new ZPackage();
                // One stroke entry per mapped point; the read-back checks that the third entry is
                // still 2.
                var stk = new List<int> { 1, 1, 2 };
                // Writes id 1, a UV offset, the three plane points and the stroke list into the
                // package.
                MagiaDrawSketch.WritePacket(z, 1, new Vector2(0.05f, -0.02f), plane, stk);
                // Rewinds the package so ReadPacket starts from the first written byte, not from
                // the end.
                z.SetPos(0);
                var rPts = new List<Vector2>(); var rStk = new List<int>();
                // ReadPacket must return the written id 1. Values are compared within 0.002 rather
                // than exactly, so the round trip may lose a little precision.
                bool pkt = MagiaDrawSketch.ReadPacket(z, out var rUv, rPts, rStk) == 1
                           && rPts.Count == 3 && rStk[2] == 2
                           && Vector2.Distance(rPts[1], plane[1]) < 0.002f
                           && Vector2.Distance(rUv, new Vector2(0.05f, -0.02f)) < 0.002f;

                // Próbkowanie równomierne i szablony run.
                var traj = MagiaDrawSketch.Resample(new[] { Vector2.zero, new Vector2(1f, 0f) }, 24);
                // Resampling the unit segment to 24 points must keep its end at x = 1. Glyph
                // template 10 must map to at least one plane point.
                bool smp = traj.Length == 24
                           && Mathf.Abs(traj[23].x - 1f) < 0.0001f
                           && MagiaDrawSketch.TemplateToPlane(new MagiaGlyphRecognizer.Shape(
                               0, "", MagiaRuneGlyphTable.Strokes[10])).Count > 0;

                // Łatka: Player.Awake ma łatkę MagiaRuniczna.
                bool patched = false;
                // GetPatchInfo is null for a method with no patches. That null check leaves
                // patched false instead of throwing.
                var awakePatch = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "Awake"));
                if (awakePatch != null)
                    foreach (string o in awakePatch.Owners)
                        if (o == "telnoza.magiaruniczna") patched = true;

                // The null-conditional call skips logging when no logger is set, and the test
                // still returns its result.
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Rysowanie w powietrzu (0.36.181): mapa " + ok +
                    ", IK " + ik1 + " (" + Vector3.Distance(hand.transform.position, target).ToString("0.000") +
                    " m), pakiet " + pkt + ", przejście " + smp + ", łatka " + patched);
                // Every sub-check must pass; the map check alone does not decide the result.
                return ok && ik1 && pkt && smp && patched;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.DrawSketchOk", e); return false; }
            finally { foreach (var t in tmp) if (t != null) UnityEngine.Object.Destroy(t); }
        }

        /// <summary>
        /// Checks the eitr gain limiter on fixed numbers and requires five Player methods to carry
        /// this mod's Harmony patch.
        /// </summary>
        private static bool EitrCapOk()
        {
            try
            {
                // Expected values from the limiter: a gain of 50 with (0.5, 32, 0) is cut to 16,
                // and 130 with (0.1, 32, 125) gives 128.2. A negative gain of -20 is returned
                // unchanged, and a gain of 1 passes untouched.
                bool mDk  = Mathf.Abs(MagiaEitrCap.AllowedGain(50f, 0.5f, 32f, 0f) - 16f) < 0.001f
                            && Mathf.Abs(MagiaEitrCap.AllowedGain(130f, 0.1f, 32f, 125f) - 128.2f) < 0.01f
                            && MagiaEitrCap.AllowedGain(-20f, 0.5f, 32f, 0f) == -20f      // opróżnienie
                            && Mathf.Abs(MagiaEitrCap.AllowedGain(1f, 0.1f, 32f, 0f) - 1f) < 0.001f;

                bool ok = mDk;
                // Every listed method must have a patch owned by this mod; one missing patch makes
                // the whole check fail.
                string[] mp = { "GetMaxEitr", "SetMaxEitr", "Update", "AddEitr", "GetTotalFoodValue" };
                foreach (string n in mp)
                {
                    var pi = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), n));
                    bool mine = false;
                    // A null patch info leaves mine false, which counts as a missing patch.
                    if (pi != null) foreach (string o in pi.Owners)
                            if (o == "telnoza.magiaruniczna") mine = true;
                    ok &= mine;
                }
                // IsInstant must treat 60 as instant and 0.5 as not, so its threshold lies between
                // those two values.
                return ok && MagiaEitrCap.MaxEitr != null
                       && MagiaEitrCap.IsInstant(60f) && !MagiaEitrCap.IsInstant(0.5f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.EitrCapOk", e); return false; }
        }
        /// <summary>
        /// Samples the station panel's animation curves at fixed times; there is no try/catch
        /// because only pure calculations are called.
        /// </summary>
        private static bool AnimOk()
        {
            // Omiatanie wypełnienia
            bool sw = Mathf.Approximately(MagiaRuneStationPanel.AnimSweep(1.2f), 0.5f)
                      && Mathf.Approximately(MagiaRuneStationPanel.AnimSweep(2.4f), 0f);
            // Oddech wybranej runy
            float a0 = MagiaRuneStationPanel.AnimBreathAlpha(0.5f);
            // Breath alpha is 0.27 at 0.5 s and 0.11 at 1.5 s. The value at 2.5 s must equal the
            // one at 0.5 s, so the curve repeats across those samples.
            float a1 = MagiaRuneStationPanel.AnimBreathAlpha(1.5f);
            bool br = Mathf.Abs(a0 - 0.27f) < 0.001f && Mathf.Abs(a1 - 0.11f) < 0.001f
                      && Mathf.Abs(MagiaRuneStationPanel.AnimBreathAlpha(2.5f) - a0) < 0.001f;
            // Iskra i orbita: przesunięcie fazy na indeks
            bool sp = Mathf.Approximately(MagiaRuneStationPanel.AnimSpark(0.6f, 0), 0.5f)
                      && Mathf.Abs(MagiaRuneStationPanel.AnimSpark(0f, 1) - 0.16666666f) < 0.001f;
            // At time 12, orbit index 0 is at 2π. At time 0, index 1 starts at 2π/3, a third of a
            // turn ahead, just as spark index 1 starts at 1/6.
            bool os = Mathf.Abs(MagiaRuneStationPanel.AnimOrbitAngle(12f, 0) - 6.2831855f) < 0.001f
                      && Mathf.Abs(MagiaRuneStationPanel.AnimOrbitAngle(0f, 1) - 2.0943952f) < 0.001f;
            // These use exact equality, so the pulse must give exactly 1, 0.5 and 0 here. A
            // negative time must clamp to 0.
            bool fp = MagiaRuneStationPanel.AnimFullPulse(0f) == 1f
                      && MagiaRuneStationPanel.AnimFullPulse(0.5f) == 0.5f
                      && MagiaRuneStationPanel.AnimFullPulse(1.5f) == 0f
                      && MagiaRuneStationPanel.AnimFullPulse(-1f) == 0f;
            return sw && br && sp && os && fp;
        }

        // ---------------------------------------------------- zaklinanie (rozszerzone)
        private static ItemDrop.ItemData EnchItem(ItemDrop.ItemData.ItemType t)
        {
            // Builds a minimal unequipped item of the given type with a stack of 1, enough for the
            // scope and engrave checks.
            return new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_test", m_itemType = t },
                m_stack = 1,
            };
        }

        /// <summary>
        /// Checks enchant scope for every ItemType value, the null and amulet cases, the
        /// enchantable-item filter and that each of the 24 runes has effect text for both scopes.
        /// </summary>
        private static bool EnchScopeOk()
        {
            try
            {
                // Looping over every enum value means a newly added item type is also held to the
                // expected-scope rule below.
                var types = (ItemDrop.ItemData.ItemType[])Enum.GetValues(typeof(ItemDrop.ItemData.ItemType));
                bool ok = true;
                foreach (var t in types)
                {
                    int got = MagiaEnchant.ScopeOfType(t);
                    bool weapon = t == ItemDrop.ItemData.ItemType.OneHandedWeapon
                        || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                        || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Tool;
                    bool armor = t == ItemDrop.ItemData.ItemType.Helmet
                        || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs
                        || t == ItemDrop.ItemData.ItemType.Shoulder || t == ItemDrop.ItemData.ItemType.Shield;
                    // Expected scope codes: 1 for weapons, bows and tools; 2 for armour pieces and
                    // shields; 0 for anything else.
                    ok &= got == (weapon ? 1 : armor ? 2 : 0);
                }
                // Amulet (Utility) bez zakresu; brak przedmiotu = brak zakresu.
                var talis = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_name = "$item_magiaruniczna_amulet", m_itemType = ItemDrop.ItemData.ItemType.Utility,
                    },
                };
                // A Utility-typed amulet has scope 0, and a null item gives 0 instead of throwing.
                ok &= MagiaEnchant.Scope(talis) == 0
                      && MagiaEnchant.Scope(null) == 0;

                // Filtrowanie: tylko niezałożone przedmioty z zakresem.
                var shield = EnchItem(ItemDrop.ItemData.ItemType.Shield);
                // Legs would have scope 2, but equipping the item must exclude it from the
                // enchantable list.
                var worn = EnchItem(ItemDrop.ItemData.ItemType.Legs);
                worn.m_equipped = true;
                // Of shield, worn legs, amulet and torch, only the shield is both in scope and
                // unequipped.
                var list = MagiaRuneStationPanel.EnchantableFrom(new List<ItemDrop.ItemData>
                {
                    shield, worn, talis, EnchItem(ItemDrop.ItemData.ItemType.Torch),
                });
                // ReferenceEquals requires the filter to return the same instance, not a copy.
                ok &= list.Count == 1 && ReferenceEquals(list[0], shield);

                // Każda runa ma opis efektu dla obu zakresów.
                for (int id = 0; id < 24; id++)
                    ok &= MagiaEnchant.Effect(id, 1).Length > 0
                       && MagiaEnchant.Effect(id, 2).Length > 0;
                // All checks above were combined with &=, so any single failure gives false.
                return ok;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.EnchScopeOk", e); return false; }
        }

        /// <summary>
        /// Checks that the enchant cost for each rune matches its amulet recipe, and that the
        /// engrave gate returns the expected block message for each kind of item.
        /// </summary>
        private static bool EnchCostOk()
        {
            try
            {
                bool ok = true;
                // Koszt zaklinania = przepis amuletu tej runy.
                for (int id = 0; id < 24; id++)
                {
                    // Converting through byte maps ids 0–23 onto MagiaRuneId values.
                    var recipe = MagiaAmulet.RecipeFor((MagiaRuneId)(byte)id);
                    var cost = MagiaEnchant.CostFor(id);
                    // A rune either has both a recipe and a cost or has neither.
                    ok &= (recipe == null) == (cost == null);
                    if (recipe != null && cost != null)
                    {
                        // The cost must list the same key/value pairs as the recipe, in the same
                        // order.
                        ok &= recipe.Count == cost.Count;
                        for (int i = 0; i < recipe.Count && i < cost.Count; i++)
                            ok &= recipe[i].Key == cost[i].Key && recipe[i].Value == cost[i].Value;
                    }
                }
                // Ids outside 0–23, here -1 and 99, must yield no cost.
                ok &= MagiaEnchant.CostFor(-1) == null && MagiaEnchant.CostFor(99) == null;

                // Stays -1 unless some rune has a cost and MagiaEnchantFxRules.Empty(id, 3) is
                // false. The search stops at the first such id.
                int ruleless = -1;
                for (int id = 0; id < 24 && ruleless < 0; id++)
                    if (MagiaEnchant.CostFor(id) != null && !MagiaEnchantFxRules.Empty(id, 3))
                        ruleless = id;
                // If no id was found, the check fails here. A null item must be blocked with some
                // message.
                ok &= ruleless >= 0
                      && MagiaRuneStationPanel.EngraveBlock(null, ruleless, true) != null;

                var chest = EnchItem(ItemDrop.ItemData.ItemType.Chest);
                var weapon = EnchItem(ItemDrop.ItemData.ItemType.OneHandedWeapon);
                // Both a chest piece and a one-handed weapon get the same block message, whatever
                // their scope.
                ok &= MagiaRuneStationPanel.EngraveBlock(chest, ruleless, true)
                          == "Stare zaklinanie wyłączone – użyj Pasa runicznego"
                      && MagiaRuneStationPanel.EngraveBlock(weapon, ruleless, true)
                          == "Stare zaklinanie wyłączone – użyj Pasa runicznego";
                // Engraving the weapon directly must leave it with no rune, so RuneOf gives a
                // negative value and Has is false.
                MagiaEnchant.Engrave(weapon, ruleless);
                ok &= MagiaEnchant.RuneOf(weapon) < 0 && !MagiaEnchant.Has(weapon);

                // This item is typed as a weapon but uses the book's item name.
                var book2 = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_name = "$item_magiaruniczna_ksiegarun",
                        m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
                    },
                    m_stack = 1,
                };
                // The book's name alone triggers its own refusal, even though its type is a
                // weapon.
                ok &= MagiaRuneStationPanel.EngraveBlock(book2, ruleless, true)
                      == "Księgi run nie można zaklinać";

                // An amulet-named item with no item type set is the case that is allowed to be
                // engraved.
                var plain = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" },
                    m_stack = 1,
                };
                // Rune -1 is blocked, and passing false for the third argument gives the
                // missing-materials message. With true, null is returned, meaning nothing blocks
                // the engrave.
                ok &= MagiaRuneStationPanel.EngraveBlock(plain, -1, true) != null
                      && MagiaRuneStationPanel.EngraveBlock(plain, ruleless, false)
                         == "Brak materiałów"
                      && MagiaRuneStationPanel.EngraveBlock(plain, ruleless, true) == null;
                // The same item becomes blocked once it is equipped.
                plain.m_equipped = true;
                ok &= MagiaRuneStationPanel.EngraveBlock(plain, ruleless, true) != null;
                return ok;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.EnchCostOk", e); return false; }
        }

        /// <summary>
        /// Checks the belt glyph layout for 1 to 5 glyphs and the enchanted and plain glow colours.
        /// </summary>
        private static bool EnchGlyphOk()
        {
            try
            {
                bool ok = true;
                // Sized for the largest count tested (5) and reused for each n.
                var xs = new float[5];

                // Pas: pozycje x symetryczne (suma zero), odstęp co najmniej 0,055.
                for (int n = 1; n <= 5; n++)
                {
                    float sum = 0f;
                    // A sum near zero means the positions are centred on 0. The next line requires
                    // neighbours to be at least 0.055 apart, in rising order.
                    for (int i = 0; i < n; i++) { xs[i] = MagiaEnchantGlow.BeltX(i, n); sum += xs[i]; }
                    ok &= Mathf.Abs(sum) < 0.001f;
                    for (int i = 1; i < n; i++) ok &= xs[i] - xs[i - 1] >= 0.055f;
                }
                // Skrajna pozycja mieści się w 0,2 m.
                ok &= Mathf.Abs(MagiaEnchantGlow.BeltX(4, 5)) + 0.0275f <= 0.2f;
                // Kolor: zaklinany mocniejszy, R i B zbliżone.
                ok &= MagiaEnchantGlow.ColorFor(true).a > MagiaEnchantGlow.ColorFor(false).a
                      && Mathf.Abs(MagiaEnchantGlow.ColorFor(false).r
                                   - MagiaEnchantGlow.ColorFor(false).b) < 0.1f;
                // The outermost of five positions plus 0.0275 must stay within 0.2, and the
                // enchanted colour must have a higher alpha.
                return ok;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.EnchGlyphOk", e); return false; }
        }

        /// <summary>
        /// Checks which amulets count as carried, the CarryGift amounts and how Spread fills a
        /// carried amulet.
        /// </summary>
        private static bool CarryOk()
        {
            try
            {
                // Item a is an unequipped amulet at 95, w has the other item name at 150, and d is
                // an equipped amulet at 10.
                var a = new ItemDrop.ItemData(); var w = new ItemDrop.ItemData(); var d = new ItemDrop.ItemData();
                a.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" };
                w.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_wisior" };
                d.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" };
                MagiaAmulet.SetCharge(a, 95f); MagiaAmulet.SetCharge(w, 150f); MagiaAmulet.SetCharge(d, 10f);
                d.m_equipped = true;
                var carried = MagiaAmuletCharge.Carried(new List<ItemDrop.ItemData> { a, w, d });
                // Only a is returned: d is excluded because it is equipped, and w is not returned
                // either.
                bool ok = carried.Count == 1 && ReferenceEquals(carried[0], a);   // noszone = nie założone

                // Expected gifts: (5, 1) → 1.5 and (1, 1) → 1. A count of 0 gives 0, and (50, 2) →
                // 3. All use 0.5 and 100 for the last two arguments.
                ok &= Mathf.Abs(MagiaAmuletCharge.CarryGift(5f, 1, 0.5f, 100f) - 1.5f) < 0.001f
                      && Mathf.Abs(MagiaAmuletCharge.CarryGift(1f, 1, 0.5f, 100f) - 1f) < 0.001f
                      && MagiaAmuletCharge.CarryGift(50f, 0, 0.5f, 100f) == 0f
                      && Mathf.Abs(MagiaAmuletCharge.CarryGift(50f, 2, 0.5f, 100f) - 3f) < 0.001f;
                // Spread runs first because && evaluates left to right. After spreading 10, a
                // reads 100 (it started at 95) and Spread returns 5, so the charge check depends
                // on this order.
                ok &= Mathf.Abs(MagiaAmuletCharge.Spread(carried, 10f) - 5f) < 0.001f
                      && Mathf.Abs(MagiaAmulet.ChargeOf(a) - 100f) < 0.001f;
                return ok;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.CarryOk", e); return false; }
        }
        /// <summary>
        /// Checks pure helpers of the amulet passives: the slip-owner change test, undoing the turn
        /// speed, fall reflection and the damage steal.
        /// </summary>
        private static bool AuditFixOk()
        {
            try
            {
                // właściciel poślizgu zmienia się tylko przy zmianie noszącego
                object p1 = new object(), p2 = new object();
                // Going from null to an owner or to a different owner counts as a change; the same
                // owner twice does not.
                bool own = MagiaAmuletPassive.SlipOwnerChanged(null, p1)
                           && MagiaAmuletPassive.SlipOwnerChanged(p1, p2)
                           && !MagiaAmuletPassive.SlipOwnerChanged(p1, p1);

                // cofnięcie skrętu odwraca mnożnik prędkości
                bool turn = true;
                // For runes 7, 18 and 9, k runs through all four combinations of the two flags:
                // (false, false), (true, false), (false, true) and (true, true).
                foreach (int id in new[] { 7, 18, 9 })
                    for (int k = 0; k < 4; k++)
                    {
                        // TurnUndo must map 300 × mul back to 300 for every combination, so it
                        // works as the inverse of the speed multiplier.
                        float mul = MagiaAmuletPassive.SpeedMul(id, (k % 2) == 1, k >= 2);
                        turn &= Mathf.Abs(MagiaAmuletPassive.TurnUndo(300f * mul, mul) - 300f) < 0.001f;
                    }

                // odbicie liczone z obrażeń upadku
                bool refl = MagiaAmuletPassive.ReflectFrom(0f) == 0f
                            && Mathf.Abs(MagiaAmuletPassive.ReflectFrom(40f) - 6f) < 0.001f
                            && MagiaAmuletPassive.ReflectFrom(0.5f) == 0f;

                // aktywny siphon zabiera z zadanych obrażeń; Immune zabiera 0
                var h = new HitData();
                // The hit carries 20 slash damage. With no modifiers, DealtAfter gives 20;
                // Resistant gives 10; Immune gives 0.
                h.m_damage.m_slash = 20f;
                var none = default(HitData.DamageModifiers);
                var res = new HitData.DamageModifiers { m_slash = HitData.DamageModifier.Resistant };
                var immune = new HitData.DamageModifiers { m_slash = HitData.DamageModifier.Immune };
                // Stealing from the resisted 10 gives 1 and stealing from 0 gives 0. The final
                // check shows DealtAfter leaves the hit's own slash value at 20.
                bool dart = Mathf.Approximately(MagiaAmuletPassive.DealtAfter(h, none), 20f)
                            && Mathf.Approximately(MagiaAmuletPassive.DealtAfter(h, res), 10f)
                            && MagiaAmuletPassive.DealtAfter(h, immune) == 0f
                            && MagiaAmuletPassive.Steal(MagiaAmuletPassive.DealtAfter(h, immune)) == 0f
                            && Mathf.Approximately(MagiaAmuletPassive.Steal(
                                   MagiaAmuletPassive.DealtAfter(h, res)), 1f)
                            && Mathf.Approximately(h.m_damage.m_slash, 20f);   // zmiennej nie dotknięto
                // All four groups must pass.
                return own && turn && refl && dart;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.AuditFixOk", e); return false; }
        }

        /// <summary>
        /// Checks the worn amulet's bulb colour, its template mesh and that the item prefab has no
        /// spine attach child.
        /// </summary>
        private static bool AmuletWornOk()
        {
            try
            {
                // Bańka przy zerowym ładunku ciemna.
                if (MagiaAmuletWorn.BulbColor(0f).r >= MagiaAmuletWorn.BulbColor(1f).r * 0.1f)
                    return false;
                // A null template passes only when the amulet is not registered. That is the case
                // outside a running game.
                GameObject tpl = MagiaAmuletWear.Template;
                if (tpl == null) return !MagiaAmulet.Registered;   // poza grą
                var mf = tpl.GetComponentInChildren<MeshFilter>(true);
                // The prefab is looked up only when ObjectDB exists. A missing prefab, or one
                // without an attach_Spine2 child, counts as a pass for att.
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Amulet") : null;
                bool att = prefab == null || prefab.transform.Find("attach_Spine2") == null;
                // The template must have the worn component and a mesh about 0.135 tall, within
                // ±0.02.
                return tpl.GetComponent<MagiaAmuletWorn>() != null
                       && mf != null && mf.sharedMesh != null
                       && Mathf.Abs(mf.sharedMesh.bounds.size.y - 0.135f) < 0.02f
                       && att;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.AmuletWornOk", e); return false; }
        }

        // ---------------------------------------------- wspólna bramka kontrolerów A|B|C
        internal static bool ControlsGateOk()
        {
            // Records the order in which the gate calls its rules, one letter per call.
            var order = new System.Text.StringBuilder();
            // Three entries use the short Rule and one uses FullRule. Each lambda only appends its
            // letter and changes no flag.
            var entries = new List<MagiaControlsGate.Entry>
            {
                new MagiaControlsGate.Entry("A", new MagiaControlsGate.Rule((Player p, ref bool a, ref bool ah, ref bool s, ref bool sh, ref bool b, ref bool bh, ref bool j) => order.Append('A')), null),
                new MagiaControlsGate.Entry("B", new MagiaControlsGate.Rule((Player p, ref bool a, ref bool ah, ref bool s, ref bool sh, ref bool b, ref bool bh, ref bool j) => order.Append('B')), null),
                new MagiaControlsGate.Entry("C", new MagiaControlsGate.Rule((Player p, ref bool a, ref bool ah, ref bool s, ref bool sh, ref bool b, ref bool bh, ref bool j) => order.Append('C')), null),
                new MagiaControlsGate.Entry("D", null, new MagiaControlsGate.FullRule((Player p, ref Vector3 m, ref bool a, ref bool ah, ref bool s, ref bool sh, ref bool b, ref bool bh, ref bool j, ref bool c, ref bool r, ref bool ar, ref bool d) => order.Append('D'))),
            };
            // Every flag starts true and movement starts forward, so any flag cleared afterwards
            // shows what RunRules did itself.
            bool bAttack = true, bBlock = true, bDodge = true, bGest = true;
            bool bJump = true, bCrouch = true, bMove = true, bNamed = true;
            bool bInput = true, bControl = true, bTool = true;
            Vector3 mv = Vector3.forward;
            // Called with false and a null player.
            MagiaControlsGate.RunRules(entries, false, null, ref mv,
                ref bAttack, ref bBlock, ref bDodge, ref bGest,
                ref bJump, ref bCrouch, ref bMove, ref bNamed,
                ref bInput, ref bControl, ref bTool);
            // Rules must run in list order A, B, C, D. Because the lambdas change no flags, the
            // cleared attack, jump, move and tool flags and the zeroed movement all come from
            // RunRules.
            return order.ToString() == "ABCD"
                   && !bAttack && bBlock && bDodge && bGest
                   && !bJump && bCrouch && !bMove && bNamed
                   && bInput && bControl && !bTool
                   && mv == Vector3.zero;
        }
        /// <summary>
        /// Checks by reflection that the latch helper exists and that each listed rune type has an
        /// instance TryNudgeRadius method, then that MagiaOwn.Claim refuses null.
        /// </summary>
        private static bool ExpandOk()
        {
            try
            {
                // GetMethod returns null when no private static LatchedNotch exists, and that null
                // fails the result at the end.
                var sel = typeof(MagiaScrollLatch).GetMethod("LatchedNotch",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                // Names use '.' only, so each resolves as a type in a namespace, not as a nested
                // type.
                var names = new[] { "RuneOfHealing.HealZone", "RuneOfCalming.CalmCircle",
                    "RuneOfKenaz.FireZone", "RuneOfJeran.GrowthZone", "RuneOfFehu.WorkZone",
                    "RuneOfTiwaz.SealZone", "RuneOfLight.RuneLight" };
                foreach (string n in names)
                {
                    // Assembly.GetType returns null for an unknown name instead of throwing, and
                    // the loop returns false on the first missing type or method.
                    var t = typeof(MagiaSmokeTest).Assembly.GetType(n);
                    if (t == null || t.GetMethod("TryNudgeRadius",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                      | System.Reflection.BindingFlags.Instance) == null)
                        return false;
                }
                // MagiaOwn.Claim(null) must return false.
                return sel != null && !MagiaOwn.Claim(null);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Runes.AF#L367", e); return false; }
        }
        /// <summary>
        /// Confirms by reflection that the two pillar fields, the nine-parameter ShowList overload
        /// and the private static HideVanilla exist. It also checks which particle names DagazHaze
        /// treats as weather.
        /// </summary>
        private static bool Check146()
        {
            try
            {
                // Both fields are searched for among static members, public or not.
                var run = typeof(MagiaPillarPiece).GetField("ZFreeStart",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic)
                    != null && typeof(MagiaPillarPiece).GetField("ZGift",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic)
                    != null;
                // GetMethod with a type array matches only a public overload with exactly these
                // parameter types, in this order.
                var nav = typeof(MagiaPortalPanel).GetMethod("ShowList",
                    new Type[] { typeof(string), typeof(List<MagiaPortalPanel.Entry>), typeof(Action<int>),
                        typeof(Func<bool>), typeof(string), typeof(string), typeof(string), typeof(string),
                        typeof(Action<string>) })
                    != null;
                // Snow, Rain and ash_particles must count as weather; vfx_splash must not.
                bool soft = RuneOfDagaz.DagazHaze.IsWeather("Snow") && RuneOfDagaz.DagazHaze.IsWeather("Rain")
                    && RuneOfDagaz.DagazHaze.IsWeather("ash_particles")
                    && !RuneOfDagaz.DagazHaze.IsWeather("vfx_splash");
                // HideVanilla must be static and non-public.
                return soft && run && nav && typeof(MagiaBookModel).GetMethod("HideVanilla",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic) != null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Runes.AF#L380", e); return false; }
        }

        /// <summary>Model Księgi: oryginał ukryty bez wyłączania obiektów, klon dostaje widok modelu
        /// tylko dla właściwego skrótu; istnieją Player.Load i VisEquipment.AttachItem.</summary>
        private static bool BookLoadSafe()
        {
            // Declared outside the try so the finally block can destroy whatever was created
            // before a failure.
            UnityEngine.GameObject src = null, dup = null;
            try
            {
                src = new UnityEngine.GameObject("mr_smoke_ksiega");
                var attach = new UnityEngine.GameObject("attach");
                attach.transform.SetParent(src.transform, false);
                var pr = attach.AddComponent<UnityEngine.MeshRenderer>();
                var lightObj = new UnityEngine.GameObject("light");
                lightObj.transform.SetParent(attach.transform, false);
                var light = lightObj.AddComponent<UnityEngine.Light>();
                var psObj = new UnityEngine.GameObject("ps");
                psObj.transform.SetParent(attach.transform, false);
                psObj.AddComponent<UnityEngine.ParticleSystem>();

                // Build runs only if EnsureLoaded succeeded.
                bool build = MagiaBookModel.EnsureLoaded() && MagiaBookModel.Build(src.transform);
                MagiaBookModel.HideVanilla(src.transform);
                // After hiding, no object may be inactive, and the renderer and light must be
                // disabled. The attach child must still exist, with no model view added under it.
                bool src_ok = MagiaBookLoadGuard.CountInactive(src.transform) == 0
                    && !pr.enabled && !light.enabled
                    && src.transform.Find("attach") != null
                    && attach.GetComponentInChildren<MagiaBookModelView>(true) == null;

                // Instantiating without a parent makes the clone its own root, so it is destroyed
                // separately below.
                dup = UnityEngine.Object.Instantiate(attach);
                // Handing the clone over with the book's hash must add a model view and leave
                // every object active.
                bool placed = MagiaBookModel.Hand(MagiaBookModel.BookHash, dup)
                    && dup.GetComponentInChildren<MagiaBookModelView>(true) != null
                    && MagiaBookLoadGuard.CountInactive(dup.transform) == 0;
                // Any other hash, here BookHash + 1, must place nothing.
                bool cold = !MagiaBookModel.Hand(MagiaBookModel.BookHash + 1, dup);
                // Only checks that Player.Load and VisEquipment.AttachItem can be found.
                bool path = AccessTools.Method(typeof(Player), "Load") != null
                    && AccessTools.Method(typeof(VisEquipment), "AttachItem") != null;
                return build && src_ok && placed && cold && path;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.BookLoadSafe", e); return false; }
            finally
            {
                // Object.Destroy takes effect at the end of the frame, not immediately.
                if (dup != null) UnityEngine.Object.Destroy(dup);
                if (src != null) UnityEngine.Object.Destroy(src);
            }
        }

        /// <summary>Ikona Księgi: przezroczyste tło, jasny rdzeń i poświata; wersja z blaskiem jaśniejsza.</summary>
        private static bool BookIconOk()
        {
            // Renders the icon with and without glow and checks the centre, corner and halo
            // pixels.
            try
            {
                // Pixels is indexed below as a 256-wide image in row-major order.
                var hi = MagiaBookIcon.Pixels(5, true);
                var lo = MagiaBookIcon.Pixels(5, false);
                // 128 × 257 = 128 × 256 + 128, the same centre pixel as core below.
                int c = 128 * 257;                                // środek obrazu
                // The unglowed centre must be reddish (red above blue and above 100) but dimmer in
                // red than the glowing version.
                if (lo[c].r <= lo[c].b || lo[c].r <= 100 || lo[c].r >= hi[c].r) return false;
                const int N = 256;
                int mid = N / 2;
                var core = hi[mid * N + mid];                     // rdzeń tarczy
                var corner = hi[0];                               // alfa=0 → tło przezroczyste
                // The halo pixel is 256 / 5 = 51 pixels right of the centre on the same row.
                var halo = hi[mid * N + mid + N / 5];             // poświata na prawo od środka
                // Corner alpha 0 means the background is transparent; the core must be strong red
                // with little blue.
                return corner.a == 0 && core.r > 200 && core.b < 80
                       && halo.a > 200 && halo.r > 20;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Runes.AF#L425", e); return false; }
        }

        /// <summary>Czy Voxheim jest zainstalowany.</summary>
        private static bool VoxPresent()
        {
            // PluginInfos is keyed by plugin GUID, so this is true only when that GUID was loaded.
            // An exception gives false.
            try { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.bogey.voxheim"); }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Runes#L15", e); return false; }
        }

        // ---------------------------------- reguła detekcji LPM jako czysta funkcja (bez Input)
        private static bool UseEdgeOk()
        {
            // True for (true, false, false) and (false, true, false). Setting the third flag with
            // the second turns it false, and no input at all gives false.
            return MagiaBeam.EdgeRule(true, false, false)
                && MagiaBeam.EdgeRule(false, true, false)
                && !MagiaBeam.EdgeRule(false, true, true)
                && !MagiaBeam.EdgeRule(false, false, false);  // brak wejścia
        }
        /// <summary>
        /// Checks that the test flag controls whether TextInput reports itself visible.
        /// </summary>
        private static bool TextEntryOk()
        {
            try
            {
                // Flaga testowa przełącza widoczność pola tekstowego.
                MagiaTextEntry.TestSet(true);  bool isOn = TextInput.IsVisible();
                // Ends with the flag off, so the test does not leave the text field visible.
                MagiaTextEntry.TestSet(false); bool isOff = TextInput.IsVisible();
                return isOn && !isOff;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.TextEntryOk", e); return false; }
        }
        /// <summary>
        /// Checks switching a stamped pendant to another rune: the refusals, which fields are kept
        /// and the panel's tab counts.
        /// </summary>
        private static bool TransOk()
        {
            try
            {
                // Uses the pendant item name with no item type set.
                var worn = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_wisior" },
                };
                // Stamps rune 8, a name and a charge of 62, then turns wearing on, so the switch
                // below can be checked for what it keeps and clears.
                MagiaAmulet.Stamp(worn, 8, "Ciepło", 62f);
                MagiaAmuletWear.SetOn(worn, true);
                // Reapplying the same rune 8 is refused, and the out-of-range id 99 is also
                // refused.
                bool ok = !MagiaRuneStationPanel.ApplyRune(worn, 8)       // ta sama runa: odmowa
                       && !MagiaRuneStationPanel.ApplyRune(worn, 99);
                // Switching to rune 13 keeps the charge of 62 and the name, gives kind 1 and turns
                // wearing off.
                ok &= MagiaRuneStationPanel.ApplyRune(worn, 13)
                      && MagiaAmulet.RuneOf(worn) == 13
                      && Mathf.Approximately(MagiaAmulet.ChargeOf(worn), 62f)          // ładunek zachowany
                      && MagiaAmulet.NameOf(worn) == "Ciepło"
                      && MagiaAmulet.KindOf(worn) == 1
                      && !MagiaAmuletWear.IsOn(worn);                                  // noszenie wyłączone
                // Equipping the item makes any rune change refused.
                worn.m_equipped = true;
                ok &= !MagiaRuneStationPanel.ApplyRune(worn, 0);                     // założony: odmowa
                // A null item fails both Transform and ApplyRune. The panel must expose 4 tabs in
                // AllTabs and 2 each in UiTabs and Tabs.
                ok &= MagiaRuneStationPanel.Transform(null, worn, 0) == false
                      && !MagiaRuneStationPanel.ApplyRune(null, 0)               // brak przedmiotu
                      && MagiaRuneStationPanel.AllTabs.Length == 4
                      && MagiaRuneStationPanel.UiTabs.Length == 2
                      && MagiaRuneStationPanel.Tabs.Length == 2;
                return ok;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.TransOk", e); return false; }
        }
    }
}
