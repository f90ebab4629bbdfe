/*
 * Holds the Checks half of the smoke test: bool predicates that build throwaway items,
 * status-effect instances or GameObjects in memory, call rune, enchantment, altar, UI and logging
 * helpers, and compare the results with fixed expected numbers or text. Most checks combine their
 * assertions with && or &=, so one mismatch fails the whole check. Unity objects created here are
 * destroyed in finally blocks, so they are removed even when a check fails or throws.
 * SiteLogOnceOk increments MagiaSmokeTest.s_siteRuns580 and reads MagiaLog.SiteFirsts, which other
 * code also uses. The small one-argument methods return bool and can be passed as predicates.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        private sealed partial class Checks
        {
            /// <summary>
            /// Passes only when two stamped amulets decode as expected and the wear, cap, icon,
            /// panel-order and book-text expectations all hold. runePassed starts at 1 and is ANDed
            /// with 0 on a mismatch, so it carries the first amulet's result into the final
            /// expression.
            /// </summary>
            internal bool AmuletLevelsOk()
            {
                // Only m_shared.m_name is set, so Stamp and Unpack run on a bare item with no
                // world object behind it.
                ItemDrop.ItemData amuletWithRune = new ItemDrop.ItemData { m_shared =
                    new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" } };
                int runePassed = 1;
                // Stamp runs before Unpack. The check then expects FxIdOf to return the middle
                // colon-separated field of the packed text and SpentOf to return its last field,
                // 17.
                MagiaAmulet.Stamp(amuletWithRune, 7, "Smoke", 10f);
                MagiaEnchantLevels.Unpack(amuletWithRune, "MRFX:eihwaz.bizuteria.brzemie_cisu:3:17");
                if (MagiaEnchantLevels.FxIdOf(amuletWithRune) == "eihwaz.bizuteria.brzemie_cisu" &&
                    MagiaEnchantLevels.SpentOf(amuletWithRune) == 17)
                    runePassed &= 1;
                else
                    runePassed &= 0;

                // A second amulet, stamped with 15 and unpacked from empty text, must still report
                // the id "uruz.bizuteria.skora_tura" at level 3 rather than no effect.
                ItemDrop.ItemData plainAmulet = new ItemDrop.ItemData { m_shared =
                    new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" } };
                MagiaAmulet.Stamp(plainAmulet, 15, "Smoke", 10f);
                MagiaEnchantLevels.Unpack(plainAmulet, "");
                // The bitwise & of runePassed with 1 or 0 is nonzero only when both amulets
                // passed. StateCode must add 100 when the flag is true (5 → 105), leave 5
                // unchanged when it is false, and keep -1 as -1 even with the flag set. Order must
                // rank a smaller first argument earlier and, with equal first arguments, put a
                // true third argument after a false one.
                return (runePassed &
                    (MagiaEnchantLevels.FxIdOf(plainAmulet) == "uruz.bizuteria.skora_tura" &&
                     MagiaEnchantLevels.LevelOf(plainAmulet) == 3 ? 1 : 0)) != 0 &&
                    !MagiaAmuletWear.WearKeysOn && MagiaEnchantLevelFx.CapAttached() &&
                    MagiaEnchantIcons.StateCode(5, true) == 5 + 100 &&
                    MagiaEnchantIcons.StateCode(5, false) == 5 &&
                    MagiaEnchantIcons.StateCode(-1, true) == -1 &&
                    MagiaEnchantPanel.Order(1, false, false) <
                        MagiaEnchantPanel.Order(2, false, false) &&
                    MagiaEnchantPanel.Order(0, true, false) <
                        MagiaEnchantPanel.Order(0, true, true) &&
                    MagiaEnchantLevels.BookText(7).Contains("Pływak");
            }

            /// <summary>
            /// Builds legs armour that carries only the rune-number key "MR_Ench_Rune" and a
            /// version key, with no effect key. Rune 9 on Legs must resolve to
            /// "raidho.zbroja.miekkie_ladowanie" at level 2 while HasFxKey stays false, so reading
            /// the effect must not write one.
            /// </summary>
            internal bool LegacyRuneKeyOk()
            {
                ItemDrop.ItemData up = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_itemType = ItemDrop.ItemData.ItemType.Legs,
                        m_name = "smoke"
                    },
                    m_stack = 1,
                    m_customData = new System.Collections.Generic.Dictionary<string, string>()
                };
                // InvariantCulture keeps the stored text "9" the same on every system locale.
                up.m_customData["MR_Ench_Rune"] = 9
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                up.m_customData["MR_Ench_Ver"] = "1";
                bool ok = MagiaEnchantLevels.FxIdOf(up) == "raidho.zbroja.miekkie_ladowanie" &&
                          !MagiaEnchantLevels.HasFxKey(up) &&
                          MagiaEnchantLevels.LevelOf(up) == 2;
                // Each of these custom-data keys must be reported as kept by
                // MagiaUpgradeKeep.Keeps. &= lets the loop finish but any single false fails the
                // check.
                string[] keepKeys = { "MR_Ench_Efekt", "MR_Ench_Poziom", "MR_Ench_Esencja", "MR_Ench_Wl",
                    "mr_amulet_efekt", "mr_amulet_poziom", "mr_amulet_esencja", "MR_Ench_Rune", "mr_amulet_runa" };
                foreach (string keepKey in keepKeys)
                    ok &= MagiaUpgradeKeep.Keeps(keepKey);
                return ok;
            }

            /// <summary>
            /// Rejects only the upkeep kind whose Prefab is exactly "RuneOfLight_Light".
            /// </summary>
            internal bool NotLightPrefab(CircleUpkeepRules.Kind k599)
            {
                return k599.Prefab != "RuneOfLight_Light";
            }

            /// <summary>
            /// The rune id is cast to byte for the lookup. IndexOf returns -1 when f is absent, so
            /// &gt;= 0 means f is among that rune's amulet effects.
            /// </summary>
            internal bool AmuletHasFx(MagiaRuneId q, MagiaAmuletPassive.Fx f)
            {
                return System.Array.IndexOf(MagiaAmuletPassive.AmuletFx((byte)q), f) >= 0;
            }

            /// <summary>
            /// Same membership test against the armour effect list instead of the amulet list.
            /// </summary>
            internal bool ArmourHasFx(MagiaRuneId q, MagiaAmuletPassive.Fx f)
            {
                return System.Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)q), f) >= 0;
            }

            internal bool AmuletFxContains(MagiaRuneId q, MagiaAmuletPassive.Fx f)
            {
                return System.Array.IndexOf(MagiaAmuletPassive.AmuletFx((byte)q), f) >= 0;
            }

            internal bool ArmourFxContains(MagiaRuneId q, MagiaAmuletPassive.Fx f)
            {
                return System.Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)q), f) >= 0;
            }

            /// <summary>
            /// Takes a raw int index and passes it to AmuletFx without the byte cast used by the
            /// other lookups.
            /// </summary>
            internal bool AmuletHasFxByIndex(int r, MagiaAmuletPassive.Fx f)
            {
                return System.Array.IndexOf(MagiaAmuletPassive.AmuletFx(r), f) >= 0;
            }

            internal bool ArmourFxListed(MagiaRuneId q, MagiaAmuletPassive.Fx f)
            {
                return System.Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)q), f) >= 0;
            }

            /// <summary>
            /// Builds a one-stack item of the given type that stores the rune number as text. With
            /// fx null only the rune key is written, which matches the shape tested in
            /// LegacyRuneKeyOk. Otherwise the effect id, a level of "2" and "7" under the Esencja
            /// key are added.
            /// </summary>
            internal ItemDrop.ItemData MakeEnchantedItem(ItemDrop.ItemData.ItemType ty, int r, string fx)
            {
                ItemDrop.ItemData d = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_itemType = ty,
                        m_name = "smoke589"
                    },
                    m_stack = 1,
                    m_customData = new System.Collections.Generic.Dictionary<string, string>()
                };
                d.m_customData["MR_Ench_Rune"] = r.ToString();
                if (fx != null)
                {
                    d.m_customData["MR_Ench_Efekt"] = fx;
                    d.m_customData["MR_Ench_Poziom"] = "2";
                    d.m_customData["MR_Ench_Esencja"] = "7";
                }
                return d;
            }

            /// <summary>
            /// Matches only shapes whose Id is 29.
            /// </summary>
            internal bool IsAlgizShape(MagiaGlyphRecognizer.Shape s)
            {
                return s.Id == 29;
            }

            /// <summary>
            /// Simulates pouring into a capacity of 1200. Each request cycles with i % 7 from
            /// 1.7583 up to 1.7583 + 6 × 0.0131 = 1.8369. The loop stops once level reaches 1190 or
            /// after 4000 pours. At full acceptance that is about 1190 / 1.8 ≈ 660 pours, so the
            /// 4000 limit only ends a run that stalls.
            /// </summary>
            internal bool PourSumOk()
            {
                bool sumOk = true;
                float level = 0f;
                for (int i = 0; i < 4000 && level < 1190f; i++)
                {
                    float request = 1.7583f + (i % 7) * 0.0131f;
                    float accepted = MagiaAltarRules.PourAccepted(level, request, 1200f);
                    // A single pour accepting more than was requested fails the check, but the
                    // loop keeps running so level is still checked at the end.
                    if (accepted > request) sumOk = false;
                    level += accepted;
                }
                // Requires that the loop ended by reaching 1190 and not by the iteration limit.
                // ReceiptFits must accept 1.7584 against 1.7583, a difference of 0.0001, and
                // reject 2.8.
                return sumOk && level >= 1190f &&
                       MagiaAltarRules.ReceiptFits(1.7584f, 1.7583f) &&
                       !MagiaAltarRules.ReceiptFits(2.8f, 1.7583f);
            }

            internal bool PourAimOk()
            {
                // p is fixed at 0.4. The second aim case sits halfway inside the band (1 + 0.4 ×
                // 0.5 = 1.2) and must keep. The third is just past it (1 + 0.4 + 0.01 = 1.41) and
                // must not.
                float p = 0.4f;
                return p >= 0.2f && p <= 1f &&
                       MagiaAltarRules.PourAimKeeps(true, true, 0f, 1f, p) &&
                       MagiaAltarRules.PourAimKeeps(false, true, 1f, 1f + p * 0.5f, p) &&
                       !MagiaAltarRules.PourAimKeeps(false, true, 1f, 1f + p + 0.01f, p) &&
                       !MagiaAltarRules.PourAimKeeps(true, false, 1f, 1.1f, p);
            }

            internal bool PourLoadOk()
            {
                string safety;
                // The out message from SelfTest is ignored; only its bool counts. FxLite and
                // MayClaimNow must each flip when their second flag is set, and the drain list id
                // "wlew:dlugi" must map to "Długi wlew E".
                return MagiaPourLoadRules.SelfTest(out safety) &&
                       MagiaAltarRules.FxLite(true, false) && !MagiaAltarRules.FxLite(true, true) &&
                       MagiaAltarRules.MayClaimNow(false, false) && !MagiaAltarRules.MayClaimNow(false, true) &&
                       DrainListRules.Name("wlew:dlugi") == "Długi wlew E";
            }

            internal bool EnergyFlowOk()
            {
                string safety;
                // With the second argument true, WithTestMode must return the first value (2) when
                // the last flag is false and the third value (11) when it is true.
                return MagiaEnergyFlowRules.SelfTest(out safety) &&
                       MagiaEnergyFlowRules.WithTestMode(2f, true, 11f, false) == 2f &&
                       MagiaEnergyFlowRules.WithTestMode(2f, true, 11f, true) == 11f;
            }

            internal bool EihwazDurationDefaultsOk()
            {
                string safety;
                // DefaultValue is an object, so each (float) cast unboxes and would throw
                // InvalidCastException if the entry did not hold a float. The null tests come
                // first so && short-circuits before any cast.
                return EihwazLightStepRules.SelfTest(out safety) &&
                       RuneOfEihwaz.RuneOfEihwazPlugin.DurationMaxL[4] != null &&
                       (float)RuneOfEihwaz.RuneOfEihwazPlugin.DurationMaxL[4].DefaultValue == 150f &&
                       MagiaEihwazLightStep.MaxSecondsCfg != null &&
                       (float)MagiaEihwazLightStep.MaxSecondsCfg.DefaultValue == 150f;
            }

            internal bool IsNotResultParam(ParameterInfo p)
            {
                // Excludes only a parameter named "__result". All other parameters, including
                // unnamed ones, pass.
                return p.Name != "__result";
            }

            internal bool PillarOk()
            {
                // Delegates to the static pillar check on the enclosing class.
                return MagiaSmokeTest.Pillar140Ok();
            }

            internal bool KenazChargedTextOk()
            {
                // Delegates to the static Kenaz charged-text check on the enclosing class.
                return MagiaSmokeTest.KenazChargedOk();
            }

            internal bool PillarGhostOk()
            {
                // ghost starts as null so that finally only destroys an object that was actually
                // created.
                GameObject ghost = null;
                try
                {
                    ghost = new GameObject("smk_slup_duch");
                    // Placed far from any play area. A piece that only exists as a component must
                    // not be counted, so CountNear with a 1 m radius must return 0.
                    ghost.transform.position = new Vector3(9000f, 9000f, 9000f);
                    ghost.AddComponent<MagiaPillarPiece>();
                    return MagiaPillarLimit.CountNear(ghost.transform.position, 1f) == 0;
                }
                catch (Exception ex)
                {
                    // Any exception is logged under its own site key and counts as a failure
                    // instead of stopping the smoke run.
                    MagiaLog.Site("Smoke.PillarGhost", ex);
                    return false;
                }
                finally
                {
                    // finally also runs after the return inside try. DestroyImmediate removes the
                    // object at once, so it cannot show up in later checks during the same frame.
                    if (ghost != null) UnityEngine.Object.DestroyImmediate(ghost);
                }
            }

            internal bool LaguzAimOk()
            {
                Vector3 fwd = Vector3.forward;
                // A plain normalized direction to (0, -5, 10) has y = -5 / √125 ≈ -0.447, well
                // under the required -0.3. The target above must aim upward by the same margin.
                Vector3 down = RuneOfLaguz.LaguzShove.AimDir(Vector3.zero, new Vector3(0f, -5f, 10f), fwd);
                Vector3 up = RuneOfLaguz.LaguzShove.AimDir(Vector3.zero, new Vector3(0f, 5f, 10f), fwd);
                // A target only about 0.14 m away must give back the forward vector exactly, since
                // == on Vector3 uses Unity's tolerance compare.
                Vector3 flat = RuneOfLaguz.LaguzShove.AimDir(Vector3.zero, new Vector3(0f, 0.1f, 0.1f), fwd);
                // Only the downward result is tested for unit length, within 0.001.
                return down.y < -0.3f && up.y > 0.3f && flat == fwd &&
                    Mathf.Abs(down.magnitude - 1f) < 0.001f;
            }

            internal bool FireZoneScaleOk()
            {
                float ds = 9f;
                // With a size of 9, PartialScale(6) must be 2/3, so 6 × s ≈ 4. Since s < 1, pen
                // stays 0. Only a full scale would give 6 − 9 = -3 and fail the check.
                float s = RuneOfKenaz.FireZone.PartialScale(6f, ds);
                float pen = s < 1f ? 0f : 6f - ds;
                // The input 20 is past the 9 limit and must clamp to exactly 1, and 0 must give
                // exactly 0.
                return Mathf.Abs(6f * s - 4f) < 0.001f && pen == 0f &&
                    RuneOfKenaz.FireZone.PartialScale(20f, ds) == 1f &&
                    RuneOfKenaz.FireZone.PartialScale(0f, ds) == 0f;
            }

            internal bool WorldKeyOk()
            {
                // Passes when WorldKey returns non-empty text. A throw is logged and counts as a
                // failure.
                try
                { return !string.IsNullOrEmpty(MagiaEitrProgress.WorldKey()); }
                catch (Exception e)
                { MagiaLog.Site("Smoke.WorldKey", e); return false; }
            }

            internal bool SiteLogOnceOk()
            {
                // Captures the counter before logging so only the increase caused here is
                // measured.
                int firstsBeforeSite = MagiaLog.SiteFirsts;
                // The pre-incremented shared counter is appended, so each run uses a key that no
                // earlier run has logged.
                string key = "SMOKE.0.37.53." + (++MagiaSmokeTest.s_siteRuns580);
                MagiaLog.Site(key, new Exception("t"));
                MagiaLog.Site(key, new Exception("t"));
                // Two Site calls with the same key must raise SiteFirsts by exactly one, because
                // the second call must not count as a first.
                return MagiaLog.SiteFirsts == firstsBeforeSite + 1;
            }

            /// <summary>
            /// Expected circle-rule totals are 52 at level 4 and 16 at level 1, both with 600 and
            /// false. The eitr cost for level-4 fire damage at 18 must be 25.8. Each comparison
            /// allows 0.01.
            /// </summary>
            internal bool KenazDamageOk()
            {
                if (Mathf.Abs(MagiaRuniczna.Core.MrDamage.Total(MagiaRuniczna.Core.MrDamage.Rule("kenaz_krag"),
                        4, RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(4), 600f, false) - 52f) < 0.01f &&
                    Mathf.Abs(MagiaRuniczna.Core.MrDamage.Total(MagiaRuniczna.Core.MrDamage.Rule("kenaz_krag"),
                        1, RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(1), 600f, false) - 16f) < 0.01f &&
                    Mathf.Abs(MagiaRuniczna.Core.MrDamage.Cost(RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(4),
                        18f, RuneOfKenaz.RuneOfKenazPlugin.EitrPerDamageFor(4)) - 25.8f) < 0.01f)
                {
                    // Reached only when the damage numbers match. BuildHit must copy the packet's
                    // ToolTier of 4 into the hit's m_toolTier.
                    return MagiaRuniczna.Core.MrEffects.BuildHit(
                        new MagiaRuniczna.Core.MrPacket { BurnFire = 5.5f, ToolTier = 4 },
                        Vector3.zero, Vector3.up).m_toolTier == 4;
                }
                return false;
            }

            internal bool KenazBookTextOk()
            {
                // For may return null, so how falls back to "" and the Contains calls cannot
                // throw. The explicit null test still fails the check in that case.
                var kz598 = MagiaBookTextGen.For(MagiaRuneId.Kenaz);
                string how = kz598 != null ? kz598.How : "";
                // The text must contain the formula and cap fragments and must contain neither
                // "poziom" nor "3,5 sekundy". Levels must be null. The formula fragment must also
                // appear in the combined book text from GrimuarUI.
                return kz598 != null && how.Contains("= 34 + 3%") && how.Contains("najwyżej 45") &&
                       how.Contains("najwyżej 15") && how.Contains("1,5 raza") &&
                       how.Contains("z puli 0,6") && kz598.Levels == null && !how.Contains("poziom") &&
                       !how.Contains("3,5 sekundy") && GrimuarUI.AllBookText().Contains("= 34 + 3%");
            }

            internal bool KenazNumbersOk()
            {
                // These use exact float equality, so the table values must come out exact: fire 10
                // and 34, shot 4 and 12, charged impact 15 and 45.
                return RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(1) == 10f &&
                       RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(4) == 34f &&
                       RuneOfKenaz.RuneOfKenazPlugin.ShotFireDamage(1) == 4f &&
                       RuneOfKenaz.RuneOfKenazPlugin.ShotFireDamage(4) == 12f &&
                       RuneOfKenaz.RuneOfKenazPlugin.ChargedImpact(4, 1f) == 45f &&
                       RuneOfKenaz.RuneOfKenazPlugin.ChargedImpact(1, 1f) == 15f &&
                       Mathf.Abs(RuneOfKenaz.RuneOfKenazPlugin.ChargedFireDps(4, 1f) *
                           RuneOfKenaz.RuneOfKenazPlugin.ChargedFireSeconds(1f) +
                           RuneOfKenaz.RuneOfKenazPlugin.ChargedImpact(4, 1f) - 189f) < 0.5f;
            }

            internal bool ThurisazWallOk()
            {
                // Expected wall damage is 6.2 at level 1 with 40, and 27 at level 4 with 600. At
                // 5000 it is 48 with the flag false and 28 with it true.
                return Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.WallDamageFor(1, 40f, false) - 6.2f) < 0.01f &&
                       Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.WallDamageFor(4, 600f, false) - 27f) < 0.01f &&
                       Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.WallDamageFor(4, 5000f, false) - 48f) < 0.01f &&
                       Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.WallDamageFor(4, 5000f, true) - 28f) < 0.01f;
            }

            internal bool TiwazBleedOk()
            {
                // Expected bleed totals are 1 and 2 for levels 1 and 2 at 40, 12 at level 4 with
                // 600, and about 12.6667 at level 4 with 5000 and the flag true.
                return Mathf.Abs(RuneOfTiwaz.RuneOfTiwazPlugin.BleedTotal(1, 40f, false) - 1f) < 0.01f &&
                       Mathf.Abs(RuneOfTiwaz.RuneOfTiwazPlugin.BleedTotal(2, 40f, false) - 2f) < 0.01f &&
                       Mathf.Abs(RuneOfTiwaz.RuneOfTiwazPlugin.BleedTotal(4, 600f, false) - 12f) < 0.01f &&
                       Mathf.Abs(RuneOfTiwaz.RuneOfTiwazPlugin.BleedTotal(4, 5000f, true) - 12.6667f) < 0.01f;
            }

            internal bool NaudizDrainOk()
            {
                // Expected drain totals are 4.1 at level 1 with 40, 18 at level 4 with 600, and
                // about 15.3333 at level 4 with 5000 and the flag true.
                return Mathf.Abs(RuneOfNaudiz.RuneOfNaudizPlugin.DrainTotal(1, 40f, false) - 4.1f) < 0.01f &&
                       Mathf.Abs(RuneOfNaudiz.RuneOfNaudizPlugin.DrainTotal(4, 600f, false) - 18f) < 0.01f &&
                       Mathf.Abs(RuneOfNaudiz.RuneOfNaudizPlugin.DrainTotal(4, 5000f, true) - 15.3333f) < 0.01f;
            }

            internal bool IsazDamageOk()
            {
                // Expected enemy damage is 12.2 at level 1 with 40, 47 at level 4 with 600, and 48
                // at level 4 with 5000 and the flag true.
                return Mathf.Abs(RuneOfIsaz.RuneOfIsazPlugin.EnemyDamageFor(1, 40f, false) - 12.2f) < 0.01f &&
                       Mathf.Abs(RuneOfIsaz.RuneOfIsazPlugin.EnemyDamageFor(4, 600f, false) - 47f) < 0.01f &&
                       Mathf.Abs(RuneOfIsaz.RuneOfIsazPlugin.EnemyDamageFor(4, 5000f, true) - 48f) < 0.01f;
            }

            internal bool ThurisazVolleyOk()
            {
                // Expected volley totals are 60.8, 130 and 125 with a last argument of 1. Raising
                // that argument to 2 at level 4 with 600 must lower the total from 130 to 80.
                return Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.VolleyTotal(1, 40f, false, 1f) - 60.8f) < 0.01f &&
                       Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.VolleyTotal(4, 600f, false, 1f) - 130f) < 0.01f &&
                       Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.VolleyTotal(4, 5000f, true, 1f) - 125f) < 0.01f &&
                       Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.VolleyTotal(4, 600f, false, 2f) - 80f) < 0.01f;
            }

            internal bool HasDefault115(BepInEx.Configuration.ConfigEntry<float> e)
            {
                // A null entry returns false before the unboxing cast. Mathf.Approximately absorbs
                // float rounding of 1.15.
                return e != null && Mathf.Approximately((float)e.DefaultValue, 1.15f);
            }

            internal bool AnyPeer(long pid)
            {
                // Accepts every peer id; the argument is ignored.
                return true;
            }

            internal bool AnyItem(ItemDrop.ItemData x)
            {
                // Accepts every item; the argument is ignored.
                return true;
            }

            internal bool MainTabsOk()
            {
                // Requires exactly 11 tab names and fixes the last four by index, so adding or
                // reordering tabs before index 7 fails this check.
                return GrimuarUI.MainTabNames.Length == 11 &&
                       GrimuarUI.MainTabNames[7] == "Grafika" &&
                       GrimuarUI.MainTabNames[8] == "Świat" &&
                       GrimuarUI.MainTabNames[9] == "Funkcje" &&
                       GrimuarUI.MainTabNames[10] == "Dziennik";
            }

            internal bool SowiloChargeKeyOk()
            {
                // Light runes must use the charge key "Sowilo", not a key built from the enum
                // name.
                return GrimuarUI.ChargeKey(MagiaRuneId.Light) == "Sowilo";
            }

            internal bool SowiloChargesOk()
            {
                // The default maximum for the "Sowilo" key must be 3 charges.
                return MagiaCharges.DefaultMax("Sowilo") == 3;
            }

            internal bool AmuletRowCountOk()
            {
                // The amulet table must list exactly 24 rows.
                return GrimuarUI.AmuletRows().Count == 24;
            }

            internal bool NoMutedAmuletRows()
            {
                // No amulet row may be marked Muted.
                return GrimuarUI.AmuletRows().FindAll(r => r.Muted).Count == 0;
            }

            internal bool ArmsRowsFilled()
            {
                // Each arms row needs non-empty Text1 and Text2. TrueForAll returns true for an
                // empty list, so an empty table passes.
                return GrimuarUI.ArmsRows().TrueForAll(r =>
                    !string.IsNullOrEmpty(r.Text1) && !string.IsNullOrEmpty(r.Text2));
            }

            internal bool IsazPillarRowMuted()
            {
                // The Isaz row of the pillar table must be marked Muted.
                return GrimuarUI.PillarRows().Find(r => r.Rune == MagiaRuneId.Isaz).Muted;
            }

            internal bool BindrunesTextOk()
            {
                // Tiwaz and Light bindrune texts must each name their own bindrune.
                return GrimuarUI.BindrunesText(MagiaRuneId.Tiwaz).Contains("Świetlisty Emblemat") &&
                       GrimuarUI.BindrunesText(MagiaRuneId.Light).Contains("Brama Nieba");
            }

            internal bool KenazBindrunesOk()
            {
                // Kenaz bindrune text must contain "Mgielny".
                return GrimuarUI.BindrunesText(MagiaRuneId.Kenaz).Contains("Mgielny");
            }

            internal bool LightScopeOk()
            {
                // The passive-scope text for Light must state the 14 m light range.
                return GrimuarUI.PassiveScopesText(MagiaRuneId.Light).Contains("światło 14 m");
            }

            internal bool FirstValueIsThree(MagiaLevelTable.Row r)
            {
                // Indexes V directly, so a row with an empty V throws instead of returning false.
                return r.V[0] == "3";
            }

            internal bool IsLargestCircleRow(MagiaLevelTable.Row r)
            {
                // Exact label match, so any change in wording or spacing stops the row from
                // matching.
                return r.Label == "Największy krąg z ręki (m)";
            }

            /// <summary>
            /// Tries five resolutions with 1 to 8 cells each. Cells must stay inside the screen
            /// width and height and share one y within 0.01, and neighbours must not overlap. Each
            /// top edge must be at or below 85% of the height; on a 1080-high screen that means y ≥
            /// 918. pitch is ignored here.
            /// </summary>
            internal bool BindStripOk()
            {
                Vector2[] screens =
                {
                    new Vector2(1280f,  720f),
                    new Vector2(1920f, 1080f),
                    new Vector2(2560f, 1440f),
                    new Vector2(3840f, 2160f),
                    new Vector2(1024f,  768f)
                };
                foreach (Vector2 sc in screens)
                {
                    for (int count = 1; count <= 8; count++)
                    {
                        float pitch;
                        Rect[] cells = MagiaRuneDraw.BindStripCells(sc.x, sc.y, count, out pitch);
                        if (cells.Length != count) return false;
                        for (int i = 0; i < count; i++)
                        {
                            if (cells[i].x < 0f || cells[i].xMax > sc.x || cells[i].yMax > sc.y) return false;
                            if (cells[i].y < sc.y * 0.85f ||
                                Mathf.Abs(cells[i].y - cells[0].y) > 0.01f) return false;
                            if (i > 0 && cells[i].Overlaps(cells[i - 1])) return false;
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Adds the 1024 × 737 screen and goes up to 14 cells, but drops the 85% height rule.
            /// For 12 cells or fewer pitch must be at least 0.75. Counts 13 and 14 only need to fit
            /// the bounds, keep one shared y and avoid overlaps.
            /// </summary>
            internal bool BindStripWideOk()
            {
                Vector2[] screens =
                {
                    new Vector2(1024f,  737f),
                    new Vector2(1024f,  768f),
                    new Vector2(1280f,  720f),
                    new Vector2(1920f, 1080f),
                    new Vector2(3840f, 2160f)
                };
                foreach (Vector2 sc in screens)
                {
                    for (int count = 1; count <= 14; count++)
                    {
                        float pitch;
                        Rect[] cells = MagiaRuneDraw.BindStripCells(sc.x, sc.y, count, out pitch);
                        if (cells.Length != count) return false;
                        if (count <= 12 && pitch < 0.75f) return false;
                        for (int i = 0; i < count; i++)
                        {
                            if (cells[i].x < 0f || cells[i].xMax > sc.x || cells[i].yMax > sc.y) return false;
                            if (Mathf.Abs(cells[i].y - cells[0].y) > 0.01f) return false;
                            if (i > 0 && cells[i].Overlaps(cells[i - 1])) return false;
                        }
                    }
                }
                return true;
            }

            internal bool EihwazDurationKeysOk()
            {
                // The defaults for levels 1 to 4 must be 20, 35, 50 and 150. Level 4 uses the key
                // "CzasMaxV4Poziom4" and level 3 uses "CzasMaxPoziom3". Index 0 is not checked,
                // and only index 4 is tested for null.
                BepInEx.Configuration.ConfigEntry<float>[] durMax = RuneOfEihwaz.RuneOfEihwazPlugin.DurationMaxL;
                return durMax[4] != null && durMax[4].Definition.Key == "CzasMaxV4Poziom4" &&
                       Mathf.Approximately((float)durMax[4].DefaultValue, 150f) &&
                       Mathf.Approximately((float)durMax[1].DefaultValue, 20f) &&
                       Mathf.Approximately((float)durMax[2].DefaultValue, 35f) &&
                       Mathf.Approximately((float)durMax[3].DefaultValue, 50f) &&
                       durMax[3].Definition.Key == "CzasMaxPoziom3";
            }

            internal bool AddRulesOk()
            {
                // The checks run inside a lambda that is invoked at once, so allHanger and the
                // other locals live only in that lambda.
                return new System.Func<bool>(() => {
                // IsFull must count 89 and 90 of 90 as full but not 88.5. NewTotal must cap 60 +
                // 90 at 90 and add 10 + 5 = 15. A total already at 100, above the 90 cap, must
                // stay 100 rather than drop.
                bool allHanger = MagiaAddRules.IsFull(89f, 90f) && MagiaAddRules.IsFull(90f, 90f) &&
                    !MagiaAddRules.IsFull(88.5f, 90f) && !MagiaAddRules.IsFull(0f, 90f) &&
                    Mathf.Abs(MagiaAddRules.NewTotal(60f, 90f, 90f) - 90f) < 0.001f &&
                    Mathf.Abs(MagiaAddRules.NewTotal(10f, 5f, 90f) - 15f) < 0.001f &&
                    Mathf.Abs(MagiaAddRules.NewTotal(100f, 5f, 90f) - 100f) < 0.001f &&
                    Mathf.Abs(MagiaAddRules.NewTotal(0f, 47.5f, 90f) - 47.5f) < 0.001f;
                // The expected limits match (c − 5) / (90 − 5) clamped to 0..1. For c = 20 that is
                // 15/85 = 3/17 ≈ 0.176; c = 90 gives exactly 1 and c = 3 gives 0.
                float lim = MagiaAddRules.ChargeLimit(5f, 90f, 20f);
                allHanger = allHanger && Mathf.Abs(lim - 3f / 17f) < 0.001f &&
                    MagiaAddRules.ChargeLimit(5f, 90f, 90f) == 1f && MagiaAddRules.ChargeLimit(5f, 90f, 3f) == 0f;
                // The expected usage matches the smaller of the request and that limit: min(1,
                // 3/17) = 3/17, min(0.3, 1) = 0.3 and min(0.5, 0) = 0.
                float used = MagiaAddRules.UsedCharge(5f, 90f, 1f, 20f);
                allHanger = allHanger && Mathf.Abs(used - lim) < 0.001f &&
                    Mathf.Abs(MagiaAddRules.UsedCharge(5f, 90f, 0.3f, 90f) - 0.3f) < 0.0001f &&
                    MagiaAddRules.UsedCharge(5f, 90f, 0.5f, 2f) == 0f;
                // The expected paid fractions match (180 − x) / 180: 120 gives 1/3, 0 gives 1 and
                // 179.5 gives about 0.003.
                allHanger = allHanger && Mathf.Abs(MagiaAddRules.PaidFraction(120f, 180f, 180f) - 1f / 3f) < 0.001f &&
                    Mathf.Abs(MagiaAddRules.PaidFraction(0f, 180f, 180f) - 1f) < 0.001f &&
                    MagiaAddRules.PaidFraction(179.5f, 180f, 180f) < 0.01f;
                // Recomputes the same 3/17 charge. The level-4 eitr cost must equal base +
                // per-charge × charge. DurationMaxFor must return each entry's current Value, not
                // its default.
                float cost = MagiaAddRules.UsedCharge(5f, 90f, 1f, 20f);
                return allHanger &&
                    Mathf.Abs(RuneOfEihwaz.RuneOfEihwazPlugin.EitrCostFor(4, cost) -
                      (RuneOfEihwaz.RuneOfEihwazPlugin.EitrBaseFor(4) + RuneOfEihwaz.RuneOfEihwazPlugin.EitrChargeFor(4) * cost)) < 0.001f &&
                    RuneOfEihwaz.RuneOfEihwazPlugin.DurationMaxFor(1) == RuneOfEihwaz.RuneOfEihwazPlugin.DurationMaxL[1].Value &&
                    RuneOfEihwaz.RuneOfEihwazPlugin.DurationMaxFor(4) == RuneOfEihwaz.RuneOfEihwazPlugin.DurationMaxL[4].Value;
                }).Invoke();
            }

            internal bool BerkanoMaxStackOk()
            {
                // The first entry has strength 4 over 0 to 1.2 s and the second strength 2 over
                // 0.5 to 2.7 s. At 0.6 s both are live, so the value is 4 and 2.7 − 0.6 = 2.1
                // remains. At 1.3 s only the 2 entry is left.
                var m = new MagiaMaxStack();
                m.Add(4f, 1.2f, 0f);
                m.Add(2f, 2.2f, 0.5f);
                bool ok = Mathf.Abs(m.Value(0.6f) - 4f) < 0.001f && Mathf.Abs(m.Remain(0.6f) - 2.1f) < 0.001f &&
                          Mathf.Abs(m.Value(1.3f) - 2f) < 0.001f;
                // Configure is called twice on one instance. Heal 4 and the other rate 1 must be
                // kept from the stronger first call, while m_ttl must reach the longer 2.2 from
                // the second.
                var b = ScriptableObject.CreateInstance<RuneOfHealing.SE_BerkanoBless>();
                try
                {
                    b.Configure(4f, 1f, 1.2f);
                    b.Configure(2f, 0f, 2.2f);
                    ok = ok && Mathf.Abs(b.HpsLive - 4f) < 0.001f && Mathf.Abs(b.SpsLive - 1f) < 0.001f &&
                         b.m_ttl >= 2.19f;
                }
                finally
                {
                    // The ScriptableObject is destroyed even if Configure throws, so it does not
                    // persist.
                    UnityEngine.Object.DestroyImmediate(b);
                }
                return ok;
            }

            internal bool SlowMergeOk()
            {
                bool ok = true;
                var w = ScriptableObject.CreateInstance<RuneOfTiwaz.SE_TiwazSeal>();
                var h = ScriptableObject.CreateInstance<RuneOfThurisaz.SE_ThurisazHold>();
                var s = ScriptableObject.CreateInstance<RuneOfThurisaz.SE_ThurisazSlow>();
                var bl = ScriptableObject.CreateInstance<RuneOfThurisaz.SE_ThurisazBleed>();
                var ks = ScriptableObject.CreateInstance<RuneOfKenaz.SE_KenazSlow>();
                try
                {
                    // A weaker, shorter seal must change nothing. A weaker but longer one must
                    // extend only the time to 8. A stronger, shorter one must raise only the slow
                    // to 80 and keep 8, so strength and duration each keep their own maximum.
                    w.Configure(60, 5f, 0f, false);
                    w.Configure(30, 3f, 0f, false);
                    ok = ok && w.SlowPctLive == 60 && Mathf.Abs(w.m_ttl - 5f) < 0.01f;
                    w.Configure(30, 8f, 0f, false);
                    ok = ok && w.SlowPctLive == 60 && Mathf.Abs(w.m_ttl - 8f) < 0.01f;
                    w.Configure(80, 2f, 0f, false);
                    ok = ok && w.SlowPctLive == 80 && Mathf.Abs(w.m_ttl - 8f) < 0.01f;
                    // Hold strength 1 must give m_speedModifier -1 and keep the 2 s timer against
                    // a shorter 0.35 s. A later weaker but longer merge must keep -1 and extend
                    // the timer to 6.
                    h.Merge(0.85f, 2f);
                    h.Merge(1f, 0.35f);
                    ok = ok && Mathf.Abs(h.m_speedModifier + 1f) < 0.001f && Mathf.Abs(h.m_ttl - 2f) < 0.01f;
                    h.Merge(0.5f, 6f);
                    ok = ok && Mathf.Abs(h.m_speedModifier + 1f) < 0.001f && Mathf.Abs(h.m_ttl - 6f) < 0.01f;
                    // The weaker, shorter slow must leave -0.4 and 3.5 s in place.
                    s.Merge(0.4f, 3.5f);
                    s.Merge(0.2f, 2f);
                    ok = ok && Mathf.Abs(s.m_speedModifier + 0.4f) < 0.001f && Mathf.Abs(s.m_ttl - 3.5f) < 0.01f;
                    // The second, weaker bleed must keep 2 DPS and about 5 s left. null is passed
                    // for the last argument.
                    bl.Configure(2f, 5f, null);
                    bl.Configure(1f, 3f, null);
                    ok = ok && Mathf.Abs(bl.DpsLive - 2f) < 0.001f && bl.LeftLive >= 4.99f;
                    // The Kenaz slow follows the same rule: the weaker, shorter merge must leave
                    // -0.5 and 1.2 s.
                    ks.Merge(0.5f, 1.2f);
                    ks.Merge(0.2f, 0.4f);
                    ok = ok && Mathf.Abs(ks.m_speedModifier + 0.5f) < 0.001f && Mathf.Abs(ks.m_ttl - 1.2f) < 0.01f;
                }
                finally
                {
                    // All five instances are destroyed whether the checks passed, failed or threw.
                    UnityEngine.Object.DestroyImmediate(w);
                    UnityEngine.Object.DestroyImmediate(h);
                    UnityEngine.Object.DestroyImmediate(s);
                    UnityEngine.Object.DestroyImmediate(bl);
                    UnityEngine.Object.DestroyImmediate(ks);
                }
                return ok;
            }

            internal bool AlgizAbsorbOk()
            {
                // MergeAbsorb must return the larger value, 25, whichever order the arguments come
                // in.
                bool ok = Mathf.Abs(MagiaEnchantAlgiz.MergeAbsorb(10f, 25f) - 25f) < 0.001f &&
                          Mathf.Abs(MagiaEnchantAlgiz.MergeAbsorb(25f, 10f) - 25f) < 0.001f;
                var g = ScriptableObject.CreateInstance<MrAlgizGuard>();
                try
                {
                    // Refreshing with 5 must not lower an absorb of 20. A 100-slash hit must then
                    // arrive as 80, and m_absorb must still be 20 after the hit.
                    g.m_absorb = 20f;
                    MagiaEnchantAlgiz.RefreshGuard(g, 5f);
                    HitData smallHit = new HitData();
                    smallHit.m_damage.m_slash = 100f;
                    g.OnDamaged(smallHit, null);
                    ok = ok && Mathf.Abs(g.m_absorb - 20f) < 0.001f &&
                         Mathf.Abs(smallHit.GetTotalDamage() - 80f) < 0.01f;

                    // Refreshing with 30 must raise the absorb, so the same 100-slash hit must
                    // arrive as 70. OnDamaged is given null for its second argument.
                    MagiaEnchantAlgiz.RefreshGuard(g, 30f);
                    HitData largeHit = new HitData();
                    largeHit.m_damage.m_slash = 100f;
                    g.OnDamaged(largeHit, null);
                    ok = ok && Mathf.Abs(g.m_absorb - 30f) < 0.001f &&
                         Mathf.Abs(largeHit.GetTotalDamage() - 70f) < 0.01f;
                }
                finally
                {
                    UnityEngine.Object.DestroyImmediate(g);
                }
                // When both flags are set the higher level must win in either order. For (true,
                // false, 4, 1) the expected level is 4; for (false, true, 4, 1) it is 1; for
                // (false, false, 3, 2) it is 2.
                ok = ok && RuneOfUruz.UruzEffects.MergeLevel(true, true, 4, 1) == 4 &&
                     RuneOfUruz.UruzEffects.MergeLevel(true, true, 1, 4) == 4 &&
                     RuneOfUruz.UruzEffects.MergeLevel(true, false, 4, 1) == 4 &&
                     RuneOfUruz.UruzEffects.MergeLevel(false, true, 4, 1) == 1 &&
                     RuneOfUruz.UruzEffects.MergeLevel(false, false, 3, 2) == 2;
                return ok;
            }

            internal bool StaminaRegenOk()
            {
                // x holds the float 0.2999f widened to double and must lie between 0.295 and 0.3.
                // The check also requires StaminaRegenMul(false, true, 29.5, 100) to return 1.5
                // within Mathf.Approximately's tolerance.
                double x = 0.2999f;
                return !(0.3d < x) && !(0.3d < x) && !(0.3d < x) && 0.295d < x && Mathf.Approximately(
                    MagiaAmuletPassive.StaminaRegenMul(false, true, 29.5f, 100f), 1.5f);
            }
        }
    }
}
