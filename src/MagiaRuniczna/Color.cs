/*
 * Decides what the rune belt panel shows and whether it can fire as soon as it opens, and turns
 * rune passives into plain numbers for other spell code. MagiaBeltPanelOpenRules picks the first
 * effect id and the rune to browse. FreshOpenCanActivate then passes that choice to
 * MagiaBeltActivateRules to get a slot and a yes or no. MagiaBeltPas684 answers each query either
 * by asking whether an effect id is active (through MagiaBeltSowilo.LocalOn) or by reading copy
 * counts from MagiaBeltEihwaz; the gated queries return 1 for multipliers or 0 for bonuses when
 * inactive. For the Mannaz wall, MannazAfterScan marks enemies and sets an expiry time, and Frame
 * must then be called each frame so those marks are cleared once that time has passed.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pure decision helpers with no state, so SelfTest can check them without a running game.
    /// </summary>
    internal static class MagiaBeltPanelOpenRules
    {
        /// <summary>
        /// Priority order: the selected slot's effect, then the first catalog id, then the current
        /// effect. Empty strings count as absent at every step. A null current effect becomes "",
        /// so callers never receive null.
        /// </summary>
        internal static string ResolveInitialEffectId(string currentEffectId, string selectedSlotEffectId, string firstCatalogIdForBrowse)
        {
            if (!string.IsNullOrEmpty(selectedSlotEffectId))
            {
                return selectedSlotEffectId;
            }
            if (!string.IsNullOrEmpty(firstCatalogIdForBrowse))
            {
                return firstCatalogIdForBrowse;
            }
            // Reached only when both the slot and the catalog supply nothing. For example,
            // ("Ansuz_2", "", "") keeps "Ansuz_2".
            return currentEffectId ?? "";
        }

        /// <summary>
        /// A selected slot rune inside [0, runeCount) always wins. Otherwise the current browse
        /// index is clamped into that range.
        /// </summary>
        internal static int ResolveBrowseRune(int selectedSlotRune, int currentBrowse, int runeCount = 24)
        {
            if (selectedSlotRune >= 0 && selectedSlotRune < runeCount)
            {
                return selectedSlotRune;
            }
            // A negative browse index falls back to the first rune. For example, (-1, -3) gives 0.
            if (currentBrowse < 0)
            {
                return 0;
            }
            // An index past the end snaps to the last rune. For example, (-1, 30, 24) gives 23.
            if (currentBrowse >= runeCount)
            {
                return runeCount - 1;
            }
            return currentBrowse;
        }

        /// <summary>
        /// The only test for activation is a non-empty effect id. It does not check that the id
        /// exists in the catalog.
        /// </summary>
        internal static bool ActivateReady(string effectId)
        {
            return !string.IsNullOrEmpty(effectId);
        }

        /// <summary>
        /// Simulates opening the panel from scratch. It returns the effect that would be activated
        /// and the slot it resolves to, then asks whether activation is allowed there.
        /// </summary>
        internal static bool FreshOpenCanActivate(
            int selected,
            int[] runes,
            string[] effectIds,
            string slotEffectId,
            string firstCatalogId,
            out string effectId,
            out int resolveSlot)
        {
            // Passing "" as the current effect means a fresh open never carries over an earlier
            // effect. Only the slot or the catalog can supply one.
            effectId = ResolveInitialEffectId("", slotEffectId, firstCatalogId);
            // resolveSlot stays -1 whenever there is nothing to activate, so callers can tell that
            // case from a real slot.
            resolveSlot = -1;
            if (!ActivateReady(effectId))
            {
                return false;
            }
            resolveSlot = MagiaBeltActivateRules.ResolveSlot(selected, runes, effectIds, effectId);
            // A null runes array is reported as length 0 to AllowsGap instead of being
            // dereferenced.
            return MagiaBeltActivateRules.AllowsGap(resolveSlot, runes != null ? runes.Length : 0);
        }

        /// <summary>
        /// Runs the cases in order and stops at the first mismatch, putting a short label and the
        /// actual value into detail. On success detail is "ok".
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            var e = ResolveInitialEffectId("", "Fehu_1", "Kenaz_1");
            if (e != "Fehu_1")
            {
                detail = "prefer slot effect → " + e;
                return false;
            }
            e = ResolveInitialEffectId("", "", "Kenaz_1");
            if (e != "Kenaz_1")
            {
                detail = "catalog fallback → " + e;
                return false;
            }
            if (ActivateReady(ResolveInitialEffectId("", "", "")))
            {
                detail = "empty not ready";
                return false;
            }
            if (ResolveBrowseRune(5, 0, 24) != 5)
            {
                detail = "browse from slot";
                return false;
            }
            if (ResolveBrowseRune(-1, 3, 24) != 3)
            {
                detail = "browse keep";
                return false;
            }
            // Seven slots, with only slot 0 holding rune 0 and effect Fehu_1. A fresh open must
            // activate Fehu_1 and resolve to slot 0.
            var runes = new[] { 0, -1, -1, -1, -1, -1, -1 };
            var ids = new[] { "Fehu_1", "", "", "", "", "", "" };
            if (!FreshOpenCanActivate(0, runes, ids, "Fehu_1", "Fehu_1", out var act, out var resSlot)
                || act != "Fehu_1" || resSlot != 0)
            {
                detail = "fresh open act slot0 → eid=" + act + " slot=" + resSlot;
                return false;
            }
            // Every slot is empty, so the effect must come from the catalog fallback (Uruz_2). The
            // test expects slot 0 to be resolved for it.
            var ids2 = new[] { "", "", "", "", "", "", "" };
            var runes2 = new[] { -1, -1, -1, -1, -1, -1, -1 };
            if (!FreshOpenCanActivate(0, runes2, ids2, "", "Uruz_2", out var act2, out var resSlot2)
                || act2 != "Uruz_2" || resSlot2 != 0)
            {
                detail = "fresh empty→catalog act → " + act2 + "/" + resSlot2;
                return false;
            }
            detail = "ok";
            return true;
        }
    }

    /// <summary>
    /// Read-only queries for rune passives used by spell code, plus the state for two timed
    /// effects: the Tiwaz counter window and the Mannaz wall marks.
    /// </summary>
    internal static class MagiaBeltPas684
    {
        /// <summary>
        /// Time.time until which TiwazKontraBonus pays out. It is set by TiwazOnBlock.
        /// </summary>
        private static float s_tiwaz4Until;
        /// <summary>
        /// Created on the first wall scan and then reused. It holds the enemies marked by
        /// MannazAfterScan.
        /// </summary>
        private static MagiaMarkSet s_wallMarks;
        /// <summary>
        /// Time.time when the current wall marking ends. Frame clears the marks one second after
        /// this.
        /// </summary>
        private static float s_wallUntil;

        /// <summary>
        /// Every "is this passive on" check in this class goes through here, so changing the lookup
        /// changes all of them.
        /// </summary>
        internal static bool On(string id)
        {
            return MagiaBeltSowilo.LocalOn(id);
        }

        /// <summary>
        /// Without Mannaz_1 the scan radius is unchanged. With it, the radius is multiplied by
        /// 1.40.
        /// </summary>
        internal static float MannazRadiusMul()
        {
            if (!On(MagiaBeltPas684Rules.MannazRadiusId))
            {
                return 1f;
            }
            return MagiaBeltPas684Rules.MannazRadiusMul;
        }

        /// <summary>
        /// Adds seconds to the Mannaz duration: 60 when Mannaz_2 is active, 0 otherwise.
        /// </summary>
        internal static float MannazDurationBonus()
        {
            if (!On(MagiaBeltPas684Rules.MannazTtlId))
            {
                return 0f;
            }
            return MagiaBeltPas684Rules.MannazTtlBonusSec;
        }

        internal static float MannazChargeMul()
        {
            return MagiaBeltNM.MannazChargeMul();
        }

        // M105: kamień Mannazu — mark wszystkich wrogów w promieniu przez10s
        internal static void MannazAfterScan(Vector3 origin, float radius)
        {
            // OnScan has its own try/catch so that a failure there is logged and does not stop the
            // wall marking below.
            try { MagiaBeltNM.OnScan(); } catch (Exception ex) { MagiaLog.Site("MagiaBeltPas684.EyeScan", ex); }
            // The wall step runs only when Mannaz_4 is active.
            if (!On(MagiaBeltPas684Rules.MannazWallId))
            {
                return;
            }
            try
            {
                if (s_wallMarks == null)
                {
                    s_wallMarks = new MagiaMarkSet();
                }
                // Distances are compared squared to avoid a square root. For example, radius 10
                // gives r2 = 100.
                var r2 = radius * radius;
                var ttl = MagiaBeltPas684Rules.MannazWallSec;
                // Each scan pushes the expiry forward, so a rescan within 10 s keeps the marks
                // alive for another full 10 s.
                s_wallUntil = Time.time + ttl;
                foreach (var c in Character.GetAllCharacters())
                {
                    // Dead characters, players and tamed creatures are never marked. Only hostile
                    // non-player characters remain.
                    if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed())
                    {
                        continue;
                    }
                    var p = c.transform.position;
                    // Only horizontal distance (x and z) counts, so height differences are
                    // ignored. An enemy at dx 6, dz 8 gives 36 + 64 = 100, which is not over 100,
                    // so it is marked.
                    var dx = p.x - origin.x;
                    var dz = p.z - origin.z;
                    if (dx * dx + dz * dz > r2)
                    {
                        continue;
                    }
                    // Each Add is guarded separately, so one failing character does not stop the
                    // rest of the loop.
                    try { s_wallMarks.Add(c, ttl, MagiaMarkSet.KindFor(c, 4)); }
                    catch (Exception ex) { MagiaLog.Site("MagiaBeltPas684.MannazWallAdd", ex); }
                }
                // After marking, a proc is spent against the Mannaz_4 catalog entry if that entry
                // exists. A missing entry just skips this step.
                var def = MagiaBeltCatalog.Get("Mannaz_4");
                if (def != null)
                {
                    MagiaBeltState.TrySpendProcFor(def, 0f);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltPas684.MannazAfterScan", ex); }
        }

        internal static float DanceMinionHpMul()
        {
            if (!On("Dance_1"))
            {
                return 1f;
            }
            return MagiaBeltPas684Rules.Dance1HpMul;
        }

        /// <summary>
        /// Dance_2 adds 16 s in the ulv case and 20 s otherwise.
        /// </summary>
        internal static float DanceTtlBonus(bool ulv)
        {
            if (!On("Dance_2"))
            {
                return 0f;
            }
            return ulv ? MagiaBeltPas684Rules.Dance2UlvBonus : MagiaBeltPas684Rules.Dance2TtlBonus;
        }

        /// <summary>
        /// Dance_6 cuts the cooldown by 30 %, giving a multiplier of 0.70.
        /// </summary>
        internal static float DanceOrderCdMul()
        {
            if (!On("Dance_6"))
            {
                return 1f;
            }
            return 1f - MagiaBeltPas684Rules.Dance6CdCut;
        }

        internal static float WunjoHowlCostMul()
        {
            return MagiaBeltPas684Rules.ApplyWunjoHowlCost(1f, false);
        }

        internal static float WunjoRangeMul()
        {
            return MagiaBeltAW.WunjoRangeMul();
        }

        internal static float WunjoDurationMul()
        {
            return MagiaBeltAW.WunjoDurMul();
        }

        internal static float WunjoAttractMul()
        {
            return MagiaBeltAW.WunjoAttractMul();
        }

        internal static float ShelterRadiusMul()
        {
            return MagiaBeltDIO.ShelterRadiusMul();
        }

        internal static float ShelterShellMul()
        {
            return MagiaBeltPas684Rules.ApplyShelterShell(1f, false);
        }

        internal static float BerkanoEitrPerHpMul()
        {
            if (!On("Berkano_5"))
            {
                return 1f;
            }
            return 0.8f;
        }

        /// <summary>
        /// The Isaz values depend on how many copies of each effect MagiaBeltEihwaz reports, not on
        /// a simple on or off flag. The count and a per-copy step go to MagiaBeltIJRules.
        /// </summary>
        internal static float IsazDigTickMul()
        {
            return MagiaBeltIJRules.Faster(MagiaBeltEihwaz.Copies("Isaz_5"), 0.4f);
        }

        internal static float IsazMineMul()
        {
            return MagiaBeltIJRules.Up(MagiaBeltEihwaz.Copies("Isaz_1"), 0.3f);
        }

        internal static float IsazRangeMul()
        {
            return MagiaBeltIJRules.Up(MagiaBeltEihwaz.Copies("Isaz_3"), 0.25f);
        }

        internal static float IsazEnemyMul()
        {
            return MagiaBeltIJRules.Up(MagiaBeltEihwaz.Copies("Isaz_7"), 0.3f);
        }

        internal static float IsazEitrPerSecMul()
        {
            return MagiaBeltPas684Rules.ApplyIsazEitrPerSec(1f, false);
        }

        internal static float JeranCostMul()
        {
            return MagiaBeltPas684Rules.ApplyJeranCost(1f, false);
        }

        internal static float JeranGrowMul()
        {
            if (!On("Jeran_1"))
            {
                return 1f;
            }
            return 1.5f;
        }

        internal static float JeranDurationMul()
        {
            return 1f;
        }

        /// <summary>
        /// Any positive copy count of Jeran_4 raises the cap from 5 to 12. Extra copies do not
        /// raise it further.
        /// </summary>
        internal static float JeranStreamCapPct()
        {
            if (MagiaBeltEihwaz.Copies("Jeran_4") <= 0)
            {
                return 5f;
            }
            return 12f;
        }

        /// <summary>
        /// Any copy of Jeran_5 lengthens the stream from 4 s to 60 s.
        /// </summary>
        internal static float JeranStreamTtl()
        {
            if (MagiaBeltEihwaz.Copies("Jeran_5") <= 0)
            {
                return 4f;
            }
            return 60f;
        }

        internal static float JeranRangeMul()
        {
            if (!On("Jeran_6"))
            {
                return 1f;
            }
            return 1.25f;
        }

        internal static float EihwazCostMul()
        {
            if (!On("Eihwaz_7"))
            {
                return 1f;
            }
            return MagiaBeltPas684Rules.ApplyEihwazCost(1f, true);
        }

        internal static float KenazCostMul()
        {
            if (!On("Kenaz_5"))
            {
                return 1f;
            }
            return 0.8f;
        }

        internal static float RaidhoSusRangeMul()
        {
            if (!On("Raidho_3"))
            {
                return 1f;
            }
            return MagiaBeltPas684Rules.Raidho3RangeMul;
        }

        internal static float RaidhoChargeMul()
        {
            return MagiaRaidhoPortalLoadRules.ChargeMul(MagiaBeltEihwaz.Copies("Raidho_1"));
        }

        internal static float RaidhoCdMul()
        {
            if (!On("Raidho_4"))
            {
                return 1f;
            }
            return 0.8f;
        }

        internal static float FehuCoalMul()
        {
            return MagiaBeltPas684Rules.ApplyFehuCoal(1f, false);
        }

        internal static float FehuRadiusMul()
        {
            return MagiaBeltFG.FehuRadiusMul();
        }

        internal static float FehuCostMul()
        {
            return 1f;
        }

        internal static float FehuChargeMul()
        {
            return 1f;
        }

        internal static float TiwazSealTtlMul()
        {
            if (!On("Tiwaz_2"))
            {
                return 1f;
            }
            return 1.3f;
        }

        /// <summary>
        /// Opens the counter window only when Tiwaz_6 is active. A block at t = 100 sets the end to
        /// 110.
        /// </summary>
        internal static void TiwazOnBlock()
        {
            if (On("Tiwaz_6"))
            {
                s_tiwaz4Until = Time.time + MagiaBeltPas684Rules.Tiwaz4Window;
            }
        }

        /// <summary>
        /// Pays 0.4 only while the window is open and Tiwaz_6 is still active. With the window
        /// ending at 110, t = 105 gives 0.4 and t = 110 gives 0.
        /// </summary>
        internal static float TiwazKontraBonus()
        {
            if (Time.time >= s_tiwaz4Until)
            {
                return 0f;
            }
            // The rune is checked again here, so removing Tiwaz_6 during the window drops the
            // bonus at once.
            if (!On("Tiwaz_6"))
            {
                return 0f;
            }
            return 0.4f;
        }

        internal static float AnsuzFormCostMul()
        {
            return 1f;
        }

        internal static float AnsuzFlapMul()
        {
            return 1f;
        }

        internal static float AnsuzMarkRadiusMul()
        {
            return MagiaBeltAW.MarkMul();
        }

        internal static float AnsuzSprintMul()
        {
            return MagiaBeltAW.SprintMul();
        }

        internal static float AlgizOrderCdMul()
        {
            if (!On("Algiz_2"))
            {
                return 1f;
            }
            // Algiz_2 turns the 0.30 cut into a 0.70 cooldown multiplier.
            return 1f - MagiaBeltPas684Rules.Algiz2CdCut;
        }

        internal static float AlgizSummonCostMul()
        {
            if (!On("Algiz_6"))
            {
                return 1f;
            }
            // Algiz_6 turns the 0.20 cut into a 0.80 cost multiplier.
            return 1f - MagiaBeltPas684Rules.Algiz6CostCut;
        }

        internal static float AlgizDurationMul()
        {
            if (!On("Algiz_7"))
            {
                return 1f;
            }
            return 1.3f;
        }

        internal static float UruzTeleCostMul()
        {
            if (!On("Uruz_7"))
            {
                return 1f;
            }
            return 0.85f;
        }

        internal static float UruzDrainMul()
        {
            return MagiaBeltUruzBerkanoRules.DrainMul(MagiaBeltEihwaz.Copies("Uruz_3"));
        }

        internal static float NaudizRadiusBonus()
        {
            return MagiaBeltNM.NaudizRadiusAdd();
        }

        internal static float NaudizHealShareOf(float bas)
        {
            return MagiaBeltNM.NaudizHealShare(bas);
        }

        internal static float NaudizDrainMul()
        {
            return MagiaBeltNM.NaudizDrainMul();
        }

        internal static float LaguzWaveCostMul()
        {
            if (!On("Laguz_5"))
            {
                return 1f;
            }
            return 0.82f;
        }

        internal static float LaguzRainMul()
        {
            if (!On("Laguz_4"))
            {
                return 1f;
            }
            return 0.8f;
        }

        internal static float LaguzStormMul()
        {
            if (!On("Laguz_7"))
            {
                return 1f;
            }
            return 0.85f;
        }

        internal static float IngwazPoolMul()
        {
            return MagiaBeltDIO.IngwazPoolMul();
        }

        internal static float IngwazRadiusMul()
        {
            return MagiaBeltDIO.IngwazRadiusMul();
        }

        internal static float IngwazCostMul()
        {
            return MagiaBeltPas684Rules.ApplyIngwazCost(1f, false);
        }

        internal static float DagazCleanseCostMul()
        {
            return MagiaBeltPas684Rules.ApplyDagazCost(1f, false);
        }

        internal static float DagazRadiusMul()
        {
            return MagiaBeltDIO.DagazRadiusMul();
        }

        internal static float DagazMinRadiusMul()
        {
            return MagiaBeltDIO.DagazMinRadiusMul();
        }

        internal static float GeboCostMul()
        {
            return MagiaBeltPas684Rules.ApplyGeboCost(1f, false);
        }

        internal static float GeboCapMul()
        {
            return MagiaBeltFG.GeboCapMul();
        }

        internal static float GeboPourMul()
        {
            return MagiaBeltFG.GeboPourMul();
        }

        internal static float GeboRadiusMul()
        {
            return MagiaBeltFG.GeboRadiusMul();
        }

        internal static float EhwazHpBonusMul()
        {
            return MagiaBeltPE.BondHpMul();
        }

        internal static float EhwazResistMul()
        {
            return MagiaBeltPas684Rules.ApplyEhwazResist(1f, false);
        }

        internal static float EhwazReservedMul()
        {
            return MagiaBeltPas684Rules.ApplyEhwazReserved(1f, false);
        }

        internal static float PerthoFillMul()
        {
            return MagiaBeltPas684Rules.ApplyPerthoFill(1f, false);
        }

        internal static float PerthoPlaceMul()
        {
            return MagiaBeltPas684Rules.ApplyPerthoPlace(1f, false);
        }

        internal static float PerthoLockMul()
        {
            return MagiaBeltPas684Rules.ApplyPerthoLock(1f, false);
        }

        /// <summary>
        /// Each copy of Thurisaz_2 adds one spike, capped at 3. For example, 5 copies give 3.
        /// </summary>
        internal static int ThurisazExtraSpikes()
        {
            return Mathf.Min(3, MagiaBeltEihwaz.Copies("Thurisaz_2"));
        }

        internal static float ShelterUpkeepMul()
        {
            return ShelterShellMul();
        }

        internal static float AlgizFireTakenMul()
        {
            return 1f;
        }

        internal static float AnsuzBurdenMul()
        {
            return AnsuzFlapMul();
        }

        internal static float AnsuzRavenDetectMul()
        {
            return AnsuzMarkRadiusMul();
        }

        internal static float AnsuzGlideBonus()
        {
            return 0f;
        }

        internal static float AnsuzFormCostMulLegacy()
        {
            return AnsuzFormCostMul();
        }

        /// <summary>
        /// Must be called every frame for the local player. It does nothing when the player is
        /// null.
        /// </summary>
        internal static void Frame(Player lp)
        {
            if (lp == null)
            {
                return;
            }
            try
            {
                // Waits one extra second past the wall expiry before clearing. A scan that happens
                // first moves s_wallUntil forward and so postpones the clear.
                if (s_wallMarks != null && Time.time > s_wallUntil + 1f)
                {
                    try { s_wallMarks.ClearAll(); }
                    catch (Exception ex) { MagiaLog.Site("MagiaBeltPas684.WallClear", ex); }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBeltPas684.Frame", ex); }
        }
    }
}
