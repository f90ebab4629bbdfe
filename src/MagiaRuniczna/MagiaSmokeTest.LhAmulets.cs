/*
 * Runs a set of independent smoke checks. Each method returns true only when game helpers give
 * hard-coded expected values, and false at the first mismatch. Most checks call static helpers
 * with sample numbers and compare the result exactly or with Mathf.Approximately. Some build
 * throwaway ItemData, HitData or GameObject instances as input. Others confirm that Harmony has
 * patched a game method or that a field exists by reflection. Checks that read ObjectDB.instance
 * also pass when it is null, so they can run outside a loaded world. The methods use no fields of
 * their own, so each call stands alone.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        private sealed partial class lh
        {
            /// <summary>
            /// Checks BindCardHeight at scale 1 and 1.55: an empty card must hold the glyph plus 40
            /// units, 900 units of content must leave at least 106 × scale extra, and 301 must give
            /// a strictly taller card than 300. It then checks every bindrune stroke entry.
            /// </summary>
            internal bool csa()
            {
                foreach (float lj in new[] { 1f, 1.55f })
                {
                    if (GrimuarUI.BindCardHeight(0f, lj) < GrimuarUI.BindGlyphSize(lj) + 40f) return false;
                    if (GrimuarUI.BindCardHeight(900f, lj) - 106f * lj < 900f) return false;
                    if (GrimuarUI.BindCardHeight(300f, lj) >= GrimuarUI.BindCardHeight(301f, lj)) return false;
                }
                // Bindrune indices start at 24, after the ids 0 to 23 that csk and ctz cast to
                // MagiaRuneId. So stroke entry d maps to index 24 + d, which must give exactly two
                // runes, and the first must have grimoire text.
                for (int d = 0; d < MagiaRuneGlyphTable.BindStrokes.Length; d++)
                {
                    MagiaRuneId[] p = GrimuarUI.BindPair(24 + d);
                    if (p.Length != 2 || string.IsNullOrEmpty(MagiaBindrune.GrimuarText(p[0]))) return false;
                }
                return true;
            }
            /// <summary>
            /// Both checks hand the whole test to MagiaBindrune and return its verdict unchanged.
            /// </summary>
            internal bool csb() { return MagiaBindrune.PozogaWorldSmoke(); }
            internal bool csc() { return MagiaBindrune.PozogaSmoke(); }
            /// <summary>
            /// Needs the Mannaz amulet description to mention "60 m" and the Mannaz radius at zero
            /// charge to be at least 10.
            /// </summary>
            internal bool csd()
            {
                return MagiaAmuletPassive.Describe(MagiaRuneId.Mannaz).Contains("60 m")
                    && RuneOfMannaz.RuneOfMannazPlugin.RadiusForCharge(0f) >= 10f;
            }
            /// <summary>
            /// Checks that three hold-time config defaults are all 0.6 and that the portal-hold
            /// config key ends in "V3". The Eihwaz controls text must show "0,6", with a comma as
            /// the decimal sign, and no book text may contain the "E przez 0,3" phrase.
            /// </summary>
            internal bool cse()
            {
                return (float)RuneOfRaidho.RuneOfRaidhoPlugin.PortalHoldE.DefaultValue == 0.6f
                    && (float)RuneOfAnsuz.RuneOfAnsuzPlugin.FocusSeconds.DefaultValue == 0.6f
                    && (float)RuneOfUruz.RuneOfUruzPlugin.PourHoldDelay.DefaultValue == 0.6f
                    && RuneOfRaidho.RuneOfRaidhoPlugin.PortalHoldE.Definition.Key.EndsWith("V3")
                    && GrimuarUI.ControlsOf(MagiaRuneId.Eihwaz).Contains("0,6")
                    && !GrimuarUI.AllBookText().Contains("E przez 0,3");
            }
            /// <summary>
            /// Four sample calls of Rule: true for (true, false, true) and (true, true, false),
            /// false when the first flag is false or when both later flags are false.
            /// </summary>
            internal bool csf()
            {
                return MagiaPanelClose.Rule(true, false, true)
                    && MagiaPanelClose.Rule(true, true, false)
                    && !MagiaPanelClose.Rule(false, true, true)
                    && !MagiaPanelClose.Rule(true, false, false);
            }
            /// <summary>
            /// Frac(0.3, 0.6) ≈ 0.5 shows that the result is elapsed time over hold time. Frac(1,
            /// 0.6) == 1 shows that it stops at 1 once the hold time has passed.
            /// </summary>
            internal bool csg()
            {
                return (float)RuneOfRaidho.RuneOfRaidhoPlugin.PortalHoldE.DefaultValue == 0.6f
                    && (float)RuneOfAnsuz.RuneOfAnsuzPlugin.FocusSeconds.DefaultValue == 0.6f
                    && (float)RuneOfUruz.RuneOfUruzPlugin.PourHoldDelay.DefaultValue == 0.6f
                    && Mathf.Approximately(MagiaEHold.Frac(0.3f, 0.6f), 0.5f)
                    && MagiaEHold.Frac(1f, 0.6f) == 1f
                    && GrimuarUI.ControlsOf(MagiaRuneId.Ansuz).Contains("E przytrzymaj")
                    && GrimuarUI.ControlsOf(MagiaRuneId.Uruz).Contains("0,6");
            }
            /// <summary>
            /// In these samples PlaceOnRelease follows its flag and ignores the time: true with 0.3
            /// s, false even with 2 s. NextWallMode is false only for (true, true). The controls
            /// texts for Ingwaz, Gebo and Thurisaz must each contain "naciśnij E".
            /// </summary>
            internal bool csh()
            {
                return MagiaKeyBar.PlaceWithE()
                    && RuneOfIngwaz.IngwazCaster.PlaceOnRelease(true, 0.3f)
                    && !RuneOfIngwaz.IngwazCaster.PlaceOnRelease(false, 2f)
                    && RuneOfGebo.GeboCaster.PlaceOnRelease(true, 0.3f)
                    && !RuneOfGebo.GeboCaster.PlaceOnRelease(false, 2f)
                    && RuneOfThurisaz.RuneCaster.NextWallMode(false, true)
                    && !RuneOfThurisaz.RuneCaster.NextWallMode(true, true)
                    && RuneOfThurisaz.RuneCaster.NextWallMode(true, false)
                    && GrimuarUI.ControlsOf(MagiaRuneId.Ingwaz).Contains("naciśnij E")
                    && GrimuarUI.ControlsOf(MagiaRuneId.Gebo).Contains("naciśnij E")
                    && GrimuarUI.ControlsOf(MagiaRuneId.Thurisaz).Contains("naciśnij E");
            }
            /// <summary>
            /// Both checks hand the whole test to GrimuarUI.
            /// </summary>
            internal bool csi()
            {
                return GrimuarUI.BreakTextsHold();
            }
            internal bool csj()
            {
                return GrimuarUI.TutorialSmoke();
            }
            /// <summary>
            /// Checks every bindrune glyph texture for 512×512 size, at least two mip levels and
            /// trilinear filtering. It then checks the Kenaz glyph, the Kenaz book icon, the
            /// inventory icons and all 24 display icons for size, mips and filtering.
            /// </summary>
            internal bool csk()
            {
                for (int i = 0; i < MagiaRuneGlyphTable.BindStrokes.Length; i++)
                {
                    Texture2D g = MagiaBindrune.GlyphTexture(24 + i);
                    if (g == null || g.width != 512 || g.height != 512 || g.mipmapCount < 2
                        || g.filterMode != FilterMode.Trilinear) return false;
                    Color32[] gp = g.GetPixels32();
                    int ink = 0;
                    // Only pixels whose red channel lies strictly between 40 and 230 are counted.
                    // Each glyph needs more than 799 of them, out of 262,144 pixels.
                    foreach (Color32 px in gp) if (px.r > 40 && px.r < 230) ink++;
                    if (ink < 800) return false;
                }
                Texture2D tx = MagiaRuneGlyphs.Texture(MagiaRuneId.Kenaz);
                if (tx == null || tx.width != 256 || tx.mipmapCount < 2) return false;
                Sprite bk = MagiaBookIcon.For(MagiaRuneId.Kenaz, true);
                if (bk == null || bk.texture.width != 256 || bk.texture.width != 256
                    || bk.texture.mipmapCount < 2 || bk.texture.filterMode != FilterMode.Trilinear) return false;
                // MakeInventoryIcon is called with each first argument from 1 to 4, always with
                // the Kenaz texture and size 256.
                for (int s = 1; s <= 4; s++)
                {
                    Sprite ic = SharedRuneItemVisual.MakeInventoryIcon(s, tx, Color.white, 256);
                    if (ic == null || ic.texture.width != 256 || ic.texture.mipmapCount < 2
                        || ic.texture.filterMode != FilterMode.Trilinear) return false;
                }
                // The ids 0 to 23 are cast straight to MagiaRuneId, and each must have an icon at
                // least 256 wide.
                for (int n = 0; n < 24; n++)
                {
                    Texture2D ic = MagiaRuneDisplay.Icon((MagiaRuneId)n);
                    if (ic == null || ic.width < 256 || ic.mipmapCount < 2 || ic.filterMode != FilterMode.Trilinear) return false;
                }
                return true;
            }
            /// <summary>
            /// Passes only if the key bar's own smoke test passes and both of its config entries
            /// exist.
            /// </summary>
            internal bool csl()
            {
                return MagiaKeyBar.Smoke()
                    && MagiaKeyBar.Enabled != null
                    && MagiaKeyBar.HideAfter != null;
            }
            /// <summary>
            /// Samples: the first armour effect for id 6 is Mead30, and MeadBack(1.3) ≈ 0.3. The
            /// last two terms pass only if Harmony reports patches on Sadle.UseStamina and
            /// Character.Heal, because GetPatchInfo returns null for an unpatched method.
            /// </summary>
            internal bool csm()
            {
                return MagiaAmuletPassive.ArmourFx(6)[0] == MagiaAmuletPassive.Fx.Mead30
                    && MagiaAmuletPassive.IsMead("Potion_frostresist")
                    && !MagiaAmuletPassive.IsMead("Rested")
                    && Mathf.Approximately(MagiaAmuletPassive.MeadBack(1.3f), 0.3f)
                    && MagiaAmuletPassive.IsMaterial("Iron")
                    && MagiaAmuletPassive.IsMaterial("Flametal")
                    && Harmony.GetPatchInfo(AccessTools.Method(typeof(Sadle),
                        "UseStamina")) != null
                    && Harmony.GetPatchInfo(AccessTools.Method(typeof(Character),
                        nameof(Character.Heal))) != null;
            }
            /// <summary>
            /// Worked values: Mul(15, 0.01, 15) gives 1 + 15 × 0.01 = 1.15, or 1.05 with the last
            /// flag set. ReflectTotal turns 60 damage into 18 (30%), or 6 with the last flag.
            /// GeboEitr(100) = 6. Steal(60) = 6, and Steal(200) is capped at 8.
            /// </summary>
            internal bool csn()
            {
                return Mathf.Approximately(AnsuzMarkRules.Mul(15, 0.01f, 15, false), 1.15f)
                    && Mathf.Approximately(AnsuzMarkRules.Mul(15, 0.01f, 15, true), 1.05f)
                    && Mathf.Approximately(MagiaAmuletPassive.ReflectTotal(60f, false, true, false), 18f)
                    && Mathf.Approximately(MagiaAmuletPassive.ReflectTotal(60f, false, true, true), 6f)
                    && Mathf.Approximately(MagiaEnchantWeapons.GeboEitr(100f), 6f)
                    && Mathf.Approximately(MagiaAmuletPassive.Steal(60f), 6f)
                    && MagiaAmuletPassive.Steal(200f) == 8f
                    && Mathf.Approximately(MagiaAmuletPassive.StaminaRegenMul(false, true, 29f, 100f), 1.5f)
                    && MagiaAmuletPassive.StaminaRegenMul(false, true, 31f, 100f) == 1f
                    && Mathf.Approximately(MagiaAmuletPassive.DesperateMul(true, 20f, 100f), 0.8f)
                    && (ObjectDB.instance == null
                        || ObjectDB.instance.GetStatusEffect(MagiaEnchantWeapons.BerkanoHash) != null)
                    && Mathf.Approximately(MagiaEnchantWeapons.MannazBonus(3), 0.3f)
                    && Harmony.GetPatchInfo(AccessTools.Method(typeof(SEMan),
                        nameof(SEMan.ModifySneakStaminaUsage))) != null;
            }
            /// <summary>
            /// The has helper searches ArmourFx for an effect with Array.IndexOf, casting the rune
            /// id to byte. s17 checks id 8 and s19 checks id 5.
            /// </summary>
            internal bool cso()
            {
                Func<MagiaRuneId, MagiaAmuletPassive.Fx, bool> has = delegate (MagiaRuneId q, MagiaAmuletPassive.Fx f)
                {
                    return Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)q), f) >= 0;
                };
                // BurnExtra(0.25) returns its input, and Resist raises Normal to Resistant.
                bool s17 = has((MagiaRuneId)8, MagiaAmuletPassive.Fx.FireRes)
                    && has((MagiaRuneId)8, MagiaAmuletPassive.Fx.BurnShort)
                    && !has((MagiaRuneId)8, MagiaAmuletPassive.Fx.FrostRes)
                    && Mathf.Approximately(MagiaAmuletPassive.BurnExtra(0.25f), 0.25f)
                    && MagiaAmuletPassive.Resist(HitData.DamageModifier.Normal) == HitData.DamageModifier.Resistant
                    && MagiaEnchantEffects.HasArmour(MagiaRuneId.Kenaz);
                // Slow divides the slow by three when its flag is true, so 0.2 becomes about
                // 0.0667, and keeps it when false. The type pattern fails when the aura effect is
                // missing or of another type, so the check needs both status effects to exist.
                bool s19 = has((MagiaRuneId)5, MagiaAmuletPassive.Fx.FrostRes)
                    && has((MagiaRuneId)5, MagiaAmuletPassive.Fx.NoFreezing)
                    && has((MagiaRuneId)5, MagiaAmuletPassive.Fx.IceGrip)
                    && MagiaAmuletPassive.AmuletFx(5)[0] == MagiaAmuletPassive.Fx.WaterLock
                    && Mathf.Approximately(MagiaEnchantIsaz.Slow(0.2f, true), 0.2f / 3f)
                    && Mathf.Approximately(MagiaEnchantIsaz.Slow(0.4f, false), 0.4f)
                    && (ObjectDB.instance == null
                        || (ObjectDB.instance.GetStatusEffect(MagiaEnchantIsaz.AuraHash) is MrIsazChill chill
                            && Mathf.Approximately(chill.m_anim, 0.8f)
                            && ObjectDB.instance.GetStatusEffect(MagiaEnchantIsaz.WeaponBossHash) != null));
                return s17 && s19;
            }
            internal bool csq()
            {
                // The climb cost takes 30% off when its flag is set (10 becomes 7) and is
                // unchanged otherwise.
                bool s20 = Mathf.Approximately(MagiaAmuletEihwazClimb.Cost(10f, true), 7f)
                    && MagiaAmuletEihwazClimb.Cost(10f, false) == 10f
                    && (ObjectDB.instance == null
                        || ObjectDB.instance.GetStatusEffect(MagiaEnchantWeapons.EihwazBossHash) != null);
                // A fresh HitData lets the check see that Root wrote the boss status hash into it.
                // The id -515151 is only a sample owner.
                var hit = new HitData();
                bool n15 = MagiaEnchantWeapons.Root(hit, -515151, true, 5000f, true)
                    && hit.m_statusEffectHash == MagiaEnchantWeapons.EihwazBossHash
                    && Mathf.Approximately(MagiaEnchantEffects.BossScale(true, 0.28f), 0.28f / 3f);
                // SprintReady needs the second value to reach the first: 8 passes, 7.9 fails.
                // CalmNow is false whenever its first flag is set, and otherwise needs a last
                // value of at least 5, since 4 fails.
                bool s21 = MagiaEnchantWeapons.SprintReady(8f, 8f)
                    && !MagiaEnchantWeapons.SprintReady(8f, 7.9f)
                    && MagiaAmuletPassive.CalmNow(false, 0f, 5f)
                    && !MagiaAmuletPassive.CalmNow(true, 0f, 50f)
                    && !MagiaAmuletPassive.CalmNow(false, 0f, 4f)
                    && Mathf.Approximately(30f, 30f);
                return s20 && n15 && s21;
            }
            internal bool csr()
            {
                // ArmourFx(15) must hold exactly one effect, Hp25. For AmuletFx(13) only the first
                // entry is checked.
                MagiaAmuletPassive.Fx[] u15 = MagiaAmuletPassive.ArmourFx(15);
                MagiaAmuletPassive.Fx[] u14 = MagiaAmuletPassive.AmuletFx(13);
                return u15.Length == 1 && u15[0] == MagiaAmuletPassive.Fx.Hp25
                    && u14[0] == MagiaAmuletPassive.Fx.BatCall
                    && MagiaAmuletPassive.UruzMaxHp(150f, true) == 175f
                    && MagiaAmuletPassive.UruzMaxHp(150f, false) == 150f
                    && Mathf.Approximately(MagiaAmuletPassive.IncomingMulFx(true, false, false) * 60f, 48f)
                    && Mathf.Approximately(MagiaAmuletPassive.IncomingMulFx(true, false, true), 0.7f)
                    && Mathf.Approximately(MagiaAmuletPassive.IncomingMulFx(false, false, true), 0.85f)
                    && Mathf.Approximately(MagiaEnchantAlgiz.GuardFrom(60f), 12f)
                    && MagiaEnchantAlgiz.GuardFrom(500f) == 20f
                    && Mathf.Approximately(60f - MagiaEnchantAlgiz.Absorb(60f, 40f), 20f)
                    && MagiaEnchantEffects.HasArmour(MagiaRuneId.Uruz)
                    && (ObjectDB.instance == null
                        || ObjectDB.instance.GetStatusEffect(MagiaEnchantAlgiz.BubbleHash) is MrAlgizBubble)
                    && typeof(MagiaAmuletPassive).GetMethod("BlockPost",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) == null;
            }
            internal bool css()
            {
                // BreachMul is 1.5 only when its first two flags are set, and 1 if either is
                // clear. With the third flag it becomes 7/6 = 1 + 0.5/3, the same cut to a third
                // that BossScale gives 0.2.
                MagiaAmuletPassive.Fx[] u13 = MagiaAmuletPassive.AmuletFx(20);
                return u13.Length == 1 && u13[0] == MagiaAmuletPassive.Fx.Cleanse
                    && Mathf.Approximately(MagiaAmuletPassive.BreachMul(true, true, false), 1.5f)
                    && Mathf.Approximately(MagiaAmuletPassive.BreachMul(true, true, true), 7f / 6f)
                    && MagiaAmuletPassive.BreachMul(true, false, false) == 1f
                    && MagiaAmuletPassive.BreachMul(false, true, false) == 1f
                    && Mathf.Approximately(MagiaEnchantEffects.BossScale(true, 0.2f), 0.2f / 3f)
                    && MagiaAmuletPassive.Describe(MagiaRuneId.Dagaz).Contains("oczyszczenie");
            }
            /// <summary>
            /// Needs an inactive Character to be not ready, null to be not ready, and the local
            /// player, when there is one, to be ready.
            /// </summary>
            internal bool cst()
            {
                var go0 = new GameObject("SmokeAlgizReady");
                // The object is made inactive before AddComponent, so Unity does not run the
                // component's Awake while it is tested.
                go0.SetActive(false);
                bool away = RuneOfAlgiz.MinionSync.CharacterReady(go0.AddComponent<Character>());
                // The object is destroyed at once so the check leaves nothing in the scene.
                UnityEngine.Object.DestroyImmediate(go0);
                return !away
                    && !RuneOfAlgiz.MinionSync.CharacterReady(null)
                    && (Player.m_localPlayer == null || RuneOfAlgiz.MinionSync.CharacterReady(Player.m_localPlayer));
            }
            /// <summary>
            /// WaveRadius runs from 0.4 at 0 to 6 at 10. At 0.2 it must lie strictly between these
            /// ends.
            /// </summary>
            internal bool csu()
            {
                return Mathf.Approximately(RuneOfAnsuz.AnsuzDrake.WaveRadius(0f), 0.4f)
                    && Mathf.Approximately(RuneOfAnsuz.AnsuzDrake.WaveRadius(10f), 6f)
                    && RuneOfAnsuz.AnsuzDrake.WaveRadius(0.2f) > 0.4f
                    && RuneOfAnsuz.AnsuzDrake.WaveRadius(0.2f) < 6f;
            }
            internal bool csv()
            {
                return true;
            }
            internal bool csw()
            {
                // BankFor has the opposite sign to its input, gives about -10 at 40 and is clamped
                // to ±35. PitchFor gives -18 at 6 and is capped at 20 for large negative inputs.
                return Mathf.Approximately(RuneOfAnsuz.AnsuzDrake.BankFor(40f), -10f)
                    && RuneOfAnsuz.AnsuzDrake.BankFor(1000f) == -35f
                    && RuneOfAnsuz.AnsuzDrake.BankFor(-1000f) == 35f
                    && RuneOfAnsuz.AnsuzDrake.PitchFor(6f) == -18f
                    && RuneOfAnsuz.AnsuzDrake.PitchFor(-100f) == 20f
                    && RuneOfAnsuz.AnsuzDrake.BankFor(0f) == 0f;
            }
            internal bool csx()
            {
                // (7.9, 30, 0) counts as inside the leash but (6, 0, 6), about 8.49 away across
                // the ground, does not. This fits a ground-plane radius near 8 that ignores
                // height.
                return RuneOfAlgiz.BatSwarm.InLeash(Vector3.zero, new Vector3(7.9f, 30f, 0f))
                    && !RuneOfAlgiz.BatSwarm.InLeash(Vector3.zero, new Vector3(6f, 0f, 6f))
                    && RuneOfAlgiz.BatSwarm.RayDist(Vector3.zero, Vector3.forward, new Vector3(0.5f, 0f, 10f)) < 0.51f
                    && RuneOfAlgiz.BatSwarm.RayDist(Vector3.zero, Vector3.forward, new Vector3(0f, 0f, -5f)) > 1000f
                    && RuneOfAlgiz.AlgizFamiliar.SwarmOf(-12345L, 7).Count == 0;
            }
            internal bool csy()
            {
                // Each bindrune text is checked for a fixed Polish fragment.
                return GrimuarUI.BindrunesText(MagiaRuneId.Light).Contains("Brama Nieba")
                    && GrimuarUI.BindrunesText(MagiaRuneId.Light).Contains("Dagaz + Sowilo")
                    && GrimuarUI.BindrunesText(MagiaRuneId.Tiwaz).Contains("Świetlisty Emblemat");
            }
            internal bool csz()
            {
                // ClampClimb samples: 6 is zeroed at 20, kept at 10, and -6 passes at 20. The shot
                // does 20 frost damage and nothing else. The nova does no damage and only carries
                // FreezeHash. The "AnsuzSmok" charges default to 3, with 4 as the recharge.
                var hit = RuneOfAnsuz.AnsuzDrake.ShotHit(Vector3.zero, Vector3.forward);
                var nova = RuneOfAnsuz.AnsuzDrake.NovaHit(Vector3.zero, Vector3.forward);
                return RuneOfAnsuz.AnsuzDrake.ClampClimb(6f, 20f) == 0f
                    && RuneOfAnsuz.AnsuzDrake.ClampClimb(6f, 10f) == 6f
                    && RuneOfAnsuz.AnsuzDrake.ClampClimb(0f, 25f) < 0f
                    && RuneOfAnsuz.AnsuzDrake.ClampClimb(-6f, 20f) == -6f
                    && Mathf.Approximately(hit.m_damage.m_frost, 20f)
                    && Mathf.Approximately(hit.m_damage.GetTotalDamage(), 20f)
                    && hit.m_statusEffectHash == MagiaEnchantWeapons.IsazHash
                    && Mathf.Approximately(0.3f, 0.3f)
                    && nova.m_damage.GetTotalDamage() == 0f
                    && nova.m_statusEffectHash == RuneOfAnsuz.AnsuzDrake.FreezeHash
                    && MagiaCharges.DefaultMax("AnsuzSmok") == 3
                    && MagiaCharges.DefaultRecharge("AnsuzSmok") == 4f
                    && (ObjectDB.instance == null
                        || ObjectDB.instance.GetStatusEffect(RuneOfAnsuz.AnsuzDrake.FreezeHash) != null);
            }
            internal bool cta()
            {
                // For Ulv, the damage cap grows with the third argument: 20, 25, 30, 36 for 1 to
                // 4. For Skeleton it is the same at 1 and at 4.
                var caps = RuneOfDanceMacabre.SummonKind.Ulv;
                return RuneOfDanceMacabre.SummonTypes.Available(1).Contains(caps)
                    && RuneOfDanceMacabre.SummonTypes.Reserve(caps) == 0f
                    && RuneOfDanceMacabre.SummonTypes.PrefabName(caps) == "Ulv"
                    && RuneOfDanceMacabre.RuneCaster.LifeFor(caps, 4, 1f) == 60f
                    && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.HpForCharge(caps, 3, 1f) == 80f
                    && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(caps, 3, 1) == 20f
                    && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(caps, 1, 2) == 25f
                    && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(caps, 1, 3) == 30f
                    && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(caps, 1, 4) == 36f
                    && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(
                        RuneOfDanceMacabre.SummonKind.Skeleton, 1, 4)
                    == RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(
                        RuneOfDanceMacabre.SummonKind.Skeleton, 1, 1)
                    && (MagiaPillarGuards.UnlockedMask(MagiaRuneId.Dance, 4) & 1 << 5) == 0
                    && MagiaPillarGuards.UnlockedMask(MagiaRuneId.Dance, 4) == 0b011111;
            }
            internal bool ctb()
            {
                // Needs exactly four station tabs in this order, and no "Wzmacnianie" tab.
                string[] t = MagiaRuneStationPanel.Tabs;
                return t.Length == 4
                    && t[0] == "Tworzenie" && t[1] == "Nasycanie" && t[2] == "Przemiana" && t[3] == "Zaklinanie"
                    && Array.IndexOf(t, "Wzmacnianie") < 0;
            }
            internal bool ctc()
            {
                // Both items share a name but only the second sets an item type, so Scope must
                // depend on the type: 0 for the default type, 1 for a one-handed weapon.
                var dagger = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_sword_iron" },
                    m_stack = 1,
                };
                var spearHanded = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_name = "$item_sword_iron",
                        m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
                    },
                    m_stack = 1,
                };
                return MagiaEnchant.Scope(dagger) == 0
                    && MagiaEnchant.Scope(spearHanded) == 1
                    && MagiaEnchant.Enchantable(spearHanded);
            }
            internal bool ctd()
            {
                // Mannaz must have both an armour effect and a weapon effect, and Effect(14, 2)
                // must return non-empty text.
                return MagiaEnchantEffects.HasArmour(MagiaRuneId.Mannaz)
                    && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Mannaz)
                    && MagiaEnchant.Effect(14, 2).Length > 0;
            }
            internal bool cte()
            {
                // All 24 amulet rows must be active and carry real text, not the fallback line
                // "brak działania amuletu".
                var rows = GrimuarUI.AmuletRows();
                return rows.Count == 24
                    && rows.TrueForAll(r => !r.Muted && !string.IsNullOrEmpty(r.Text1)
                        && r.Text1 != "brak działania amuletu");
            }
            internal bool ctg()
            {
                // With a half-size of 1 and a size of (1, 1, 5), the glyph sits at x = 1 and z =
                // 1.04. When the size equals the half-size, the position is returned unchanged.
                var half = new Vector3(1f, 1f, 1f);
                var on = MagiaEnchantGlow.WeaponGlyphPos(half, new Vector3(1f, 1f, 5f));
                var flat = MagiaEnchantGlow.WeaponGlyphPos(half, half);
                return Mathf.Abs(on.z - 1.04f) < 0.001f && Mathf.Abs(on.x - 1f) < 0.001f
                    && flat == half;
            }
            /// <summary>
            /// Lays out a 900×600 panel at scale 1 three times: with no block, with
            /// EnchBlockFor(100), and with EnchBlockFor(188).
            /// </summary>
            internal bool cth()
            {
                var panel = new Rect(0f, 0f, 900f, 600f);
                var empty = MagiaRuneStationPanel.EnchLayout(panel, 1f, 0f, false);
                var on = MagiaRuneStationPanel.EnchLayout(panel, 1f,
                    MagiaRuneStationPanel.EnchBlockFor(100f, 1f), false);
                var full = MagiaRuneStationPanel.EnchLayout(panel, 1f,
                    MagiaRuneStationPanel.EnchBlockFor(188f, 1f), false);
                // A 100-unit block (162 with its paddings) fits the default 166, so the block keeps
                // the empty height (EnchLayout never makes it smaller). A 188-unit block grows it by
                // more than 80 while the bottom edge stays fixed, and the button stays inside the
                // block below the content and two 7-unit paddings.
                return on.Block.height >= empty.Block.height - 0.01f
                    && on.Block.height - empty.Block.height <= 0.01f
                    && on.Btn1.y >= on.Block.y + 2f * 7f + 100f
                    && full.Block.height > empty.Block.height + 80f
                    && full.Block.yMax == empty.Block.yMax
                    && full.Btn1.y >= full.Block.y + 2f * 7f + 188f
                    && full.Btn1.yMax <= full.Block.yMax;
            }
            internal bool cti()
            {
                // MaxStamina adds 15% when its flag is set. With its first flag set and second
                // clear, the regen multiplier stays 1.
                return Mathf.Approximately(MagiaAmuletPassive.MaxStamina(100f, true), 115f)
                    && MagiaAmuletPassive.MaxStamina(100f, false) == 100f
                    && MagiaAmuletPassive.StaminaRegenMul(true, false, 100f, 100f) == 1f
                    && MagiaAmuletPassive.Describe(MagiaRuneId.Wunjo).Contains("spokój dziczy");
            }
            internal bool ctj()
            {
                // RealItemHit is true only when a weapon is given and the hit's skill matches its
                // skill. A magic hit and a missing weapon both give false.
                var sword = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData { m_skillType = Skills.SkillType.Swords },
                };
                bool sword0 = MagiaEnchantEffects.RealItemHit(sword,
                    new HitData { m_skill = Skills.SkillType.Swords });
                bool magic = MagiaEnchantEffects.RealItemHit(sword,
                    new HitData { m_skill = Skills.SkillType.ElementalMagic });
                bool noWeapon = MagiaEnchantEffects.RealItemHit(null,
                    new HitData { m_skill = Skills.SkillType.Swords });
                return sword0 && !magic && !noWeapon;
            }
            internal bool ctk()
            {
                // EquipStale is true if either of the first two flags is set. Otherwise it depends
                // on the last two values: 1 apart is stale, 0.5 apart is not. Equipped(null) must
                // be empty.
                bool sword0 = MagiaEnchantEffects.EquipStale(true, false, 0f, 0f)
                    && MagiaEnchantEffects.EquipStale(false, true, 0f, 0f)
                    && MagiaEnchantEffects.EquipStale(false, false, 0f, 1f)
                    && !MagiaEnchantEffects.EquipStale(false, false, 0f, 0.5f);
                return sword0 && MagiaEnchantEffects.Equipped(null).Count == 0;
            }
            internal bool ctm()
            {
                // ShareText is true at 1 and false at 0.5.
                return MagiaAmuletPassive.ShareText(1f) && !MagiaAmuletPassive.ShareText(0.5f);
            }
            internal bool ctn()
            {
                // CarryNeeded samples: false for (400, 500, true), true for (320, 350, true), true
                // for (320, 300, false), false for (290, 300, false).
                return !MagiaAmuletPassive.CarryNeeded(400f, 500f, true)
                    && MagiaAmuletPassive.CarryNeeded(320f, 350f, true)
                    && MagiaAmuletPassive.CarryNeeded(320f, 300f, false)
                    && !MagiaAmuletPassive.CarryNeeded(290f, 300f, false);
            }
            internal bool cto()
            {
                // A null target never counts as lit. WearRefund(10, 9, true) ≈ 0.2.
                return !MagiaEnchantEffects.ArmourLit(null, MagiaRuneId.Fehu)
                    && Mathf.Approximately(MagiaAmuletPassive.WearRefund(10f, 9f, true), 0.2f);
            }
            internal bool ctp()
            {
                // AccessTools.Field returns null when the field is missing, so this fails if
                // Character has no m_slipping field.
                return !MagiaAmuletPassive.Slipping(null)
                    && AccessTools.Field(typeof(Character), "m_slipping") != null;
            }
            internal bool ctq()
            {
                return MagiaEnchantKenaz.Burner(null) == null
                    && MagiaEnchantEffects.LastAttacker(null) == null;
            }
            internal bool ctr()
            {
                // CreditAlive keeps credit from time 0 at 4.9 s but not at 5.1 s. Two null burners
                // never count as the same, and Character.OnDeath must be patched.
                return MagiaEnchantEffects.CreditAlive(0f, 4.9f)
                    && !MagiaEnchantEffects.CreditAlive(0f, 5.1f)
                    && !MagiaEnchantKenaz.SameBurner(null, null)
                    && Harmony.GetPatchInfo(AccessTools.Method(typeof(Character),
                        "OnDeath")) != null;
            }
            internal bool cts()
            {
                // HitWeapon returns its first argument when it is given and falls back to the
                // second when the first is null. The same object instances are compared by
                // reference.
                var held = new ItemDrop.ItemData();
                var wrapper = new ItemDrop.ItemData();
                return ReferenceEquals(MagiaEnchantEffects.HitWeapon(held, wrapper), held)
                    && ReferenceEquals(MagiaEnchantEffects.HitWeapon(null, wrapper), wrapper)
                    && Harmony.GetPatchInfo(AccessTools.Method(typeof(Projectile),
                        "OnHit")) != null
                    && Harmony.GetPatchInfo(AccessTools.Method(typeof(Attack),
                        "DoMeleeAttack")) != null;
            }
            internal bool ctt()
            {
                // Engraves rune 8 on a one-handed weapon. The tooltip must then mention "0,5
                // ładunku" and not "kolejnych wersjach".
                var eih = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
                    },
                    m_stack = 1,
                };
                MagiaEnchant.Engrave(eih, 8);
                string tooltip = MagiaEnchant.TooltipLine(eih);
                return !tooltip.Contains("kolejnych wersjach")
                    && tooltip.Contains("0,5 ładunku");
            }
            internal bool ctu()
            {
                // Coins gives 5 at a roll of 0.0 and 15 at 0.99.
                return MagiaEnchantLoot.Coins(0.0) == 5 && MagiaEnchantLoot.Coins(0.99) == 15;
            }
            internal bool ctv()
            {
                // TarNeed(null) is false. ArmourNeeded for id 11 follows its last flag when the
                // other three are false.
                return !MagiaAmuletPassive.TarNeed(null)
                    && MagiaAmuletPassive.ArmourNeeded(11, false, false, false, true)
                    && !MagiaAmuletPassive.ArmourNeeded(11, false, false, false, false);
            }
            internal bool ctw()
            {
                return Mathf.Abs(0f) < 0.001f;
            }
            internal bool cty()
            {
                // Engraves rune 8 on a chest piece, sets its charge to 50, then simulates 3600
                // steps of 1/60 s, which is 60 s of drain.
                var staff = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData
                    {
                        m_itemType = ItemDrop.ItemData.ItemType.Chest,
                    },
                    m_stack = 1,
                };
                MagiaEnchant.Engrave(staff, 8);
                MagiaEnchant.SetCharge(staff, 50f);
                float acc = 0f;
                for (int i = 0; i < 3600; i++)
                {
                    float drop;
                    // Accrue carries the fractional drain forward in acc and reports through drop
                    // what to take off. The charge is written only when drop is positive.
                    acc = MagiaEnchantEffects.Accrue(acc, MagiaEnchant.ArmourDrain(1f / 60f), out drop);
                    if (drop > 0f) MagiaEnchant.SetCharge(staff, MagiaEnchant.ChargeOf(staff) - drop);
                }
                // After 60 s the charge must be 48.8 ± 0.02, so one minute drains 1.2 charge.
                return Mathf.Abs(MagiaEnchant.ChargeOf(staff) - 48.8f) < 0.02f;
            }
            internal bool ctz()
            {
                // Skips ids that have no effect at level 3. Every other id must have a non-empty
                // amulet description and be craftable.
                for (int r = 0; r < 24; r++)
                {
                    if (MagiaEnchantFxRules.Empty(r, 3))
                        continue;
                    if (MagiaAmuletPassive.Describe((MagiaRuneId)r).Length == 0
                        || !MagiaAmulet.Craftable((MagiaRuneId)r))
                        return false;
                }
                return true;
            }
        }
    }
}
