/*
 * Smoke-test checks for rune enchantments, amulet and armour effects, energy summons, burdens and
 * glyph recognition. Most checks are parameterless bool methods that call helpers with fixed
 * inputs and compare the results with literal numbers, effect flags or description fragments, so a
 * change to a tuning value or text in those helpers must be matched here. Several checks also
 * inspect Harmony patch info, look up methods by reflection or query ObjectDB; the ObjectDB
 * lookups count as passing when ObjectDB.instance is null, so the checks also run outside a loaded
 * world. The aoy checks write failure details into the StringBuilder in sb, and apa stores the
 * self-test text in ls.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        private sealed partial class aox
        {
            /// <summary>
            /// Rune 17's amulet must carry exactly one effect, LowStam50. StaminaRegenMul with the
            /// second flag set gives 1.5 at 25 of 100 but 1 at 30 of 100, so the switch lies
            /// between those values; with only the first flag set it gives 1. The Naudiz weapon
            /// effect must exist and its description must contain "30%".
            /// </summary>
            internal bool hfc()
                {
                    var amethyst = MagiaAmuletPassive.AmuletFx(17);
                    // Array.IndexOf(...) >= 0 is the membership test used throughout; the added
                    // Length == 1 rules out any second amulet effect for this rune.
                    return Array.IndexOf(amethyst, MagiaAmuletPassive.Fx.LowStam50) >= 0 && amethyst.Length == 1
                        && Mathf.Approximately(MagiaAmuletPassive.StaminaRegenMul(false, true, 25f, 100f), 1.5f)
                        && MagiaAmuletPassive.StaminaRegenMul(false, true, 30f, 100f) == 1f
                        && MagiaAmuletPassive.StaminaRegenMul(true, false, 1f, 100f) == 1f
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Naudiz)
                        && MagiaAmuletPassive.Describe(MagiaRuneId.Naudiz).Contains("30%");
                }
            /// <summary>
            /// Rune 9's amulet must include AnchorJump but not Carry50, and its armour must include
            /// FallHalf. Harmony.GetPatchInfo returns null for a method with no patches, so the
            /// last condition requires SEMan.ModifyRunStaminaDrain to be patched by something.
            /// </summary>
            internal bool hfd()
                {
                    var sw = MagiaAmuletPassive.AmuletFx(9);
                    var ar = MagiaAmuletPassive.ArmourFx(9);
                    return Array.IndexOf(sw, MagiaAmuletPassive.Fx.AnchorJump) >= 0
                        && Array.IndexOf(sw, MagiaAmuletPassive.Fx.Carry50) < 0
                        && Array.IndexOf(ar, MagiaAmuletPassive.Fx.FallHalf) >= 0
                        && MagiaAmuletPassive.Describe(MagiaRuneId.Raidho).Contains("Przeskok")
                        && Harmony.GetPatchInfo(AccessTools.Method(typeof(SEMan), "ModifyRunStaminaDrain")) != null;
                }
            /// <summary>
            /// NearStep with the flag true must reach at least 2, while the same inputs with the
            /// flag false give exactly 0. The two string parts join into one literal, so the
            /// description must contain "2 s w promieniu 8 m" as one run.
            /// </summary>
            internal bool hfe()
                {
                    return MagiaEnchantKenaz.NearStep(1.75f, true, 0.25f) >= 2f
                        && MagiaEnchantKenaz.NearStep(1.75f, false, 0.25f) == 0f
                        && MagiaAmuletPassive.Describe(MagiaRuneId.Kenaz).Contains("2 s"
                        + " w promieniu 8 m");
                }
            /// <summary>
            /// Requires an Isaz weapon effect, and the text from MagiaEnchant.Effect(5, 1) must
            /// contain "ok. 5 m/s".
            /// </summary>
            internal bool hff()
                {
                    return MagiaEnchantEffects.HasWeapon(MagiaRuneId.Isaz)
                        && MagiaEnchant.Effect(5, 1).Contains("ok. 5 m/s");
                }
            /// <summary>
            /// RevengeMul must accept null for both reference arguments and return the neutral 1
            /// for 0 of 1.
            /// </summary>
            internal bool hfg()
                {
                    return MagiaEnchantWeapons.RevengeMul(null, null, 0f, 1f) == 1f
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Tiwaz)
                        && MagiaEnchant.Effect(11, 1).Contains("20% szybciej");
                }
            /// <summary>
            /// Passes only if no prefix on WearNTear.RPC_Damage is declared by MagiaAmuletIngwaz.
            /// Rune 19's amulet must hold exactly BuildRepair and Comfort2. DamageMul returns 0.75
            /// at 99 and 1 at 101, so the reduction stops somewhere between those inputs.
            /// </summary>
            internal bool hfh()
                {
                    var a = MagiaAmuletPassive.AmuletFx(19);
                    Patches p = Harmony.GetPatchInfo(AccessTools.Method(typeof(WearNTear), "RPC_Damage"));
                    bool baron = false;
                    // An unpatched RPC_Damage gives p == null, so baron stays false and this part
                    // passes.
                    if (p != null)
                        foreach (Patch x in p.Prefixes)
                            baron |= x.PatchMethod.DeclaringType == typeof(MagiaAmuletIngwaz);
                    return !baron
                        && Array.IndexOf(a, MagiaAmuletPassive.Fx.BuildRepair) >= 0
                        && Array.IndexOf(a, MagiaAmuletPassive.Fx.Comfort2) >= 0 && a.Length == 2
                        && MagiaAmuletIngwaz.DamageMul(99f) == 0.75f && MagiaAmuletIngwaz.DamageMul(101f) == 1f
                        && MagiaAmuletPassive.Describe(MagiaRuneId.Ingwaz).Contains("10 m");
                }
            /// <summary>
            /// The expected wording of Effect(0, 1) depends on MagiaEnchantReactions.On, so the
            /// check passes in either state as long as the text matches the active one.
            /// </summary>
            internal bool hfi()
                {
                    string l = MagiaEnchant.Effect(0, 1);
                    if (!MagiaEnchantReactions.On)
                        return l.Contains("tylko na wzrok") && l.Contains("nie chybia") && l.Contains
                                    ("12 m");
                    return l.Contains("bez śledzenia wzrokiem") && l.Contains("nadal słyszy");
                }
            /// <summary>
            /// IsHumanoid must accept the four listed prefab names and reject "Wolf". Rune 14's
            /// armour must include HumanRes25, and Mannaz must have an armour effect.
            /// </summary>
            internal bool hfj()
                {
                    return MagiaAmuletPassive.IsHumanoid("GoblinBrute")
                        && MagiaAmuletPassive.IsHumanoid("Skeleton_Poison")
                        && MagiaAmuletPassive.IsHumanoid("Draugr_Elite")
                        && MagiaAmuletPassive.IsHumanoid("Dverger") && !MagiaAmuletPassive.IsHumanoid("Wolf")
                        && Array.IndexOf(MagiaAmuletPassive.ArmourFx(14),
                               MagiaAmuletPassive.Fx.HumanRes25) >= 0
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Mannaz);
                }
            /// <summary>
            /// Coins maps its input to 5, 10 and 15 at 0, 0.5 and 0.999; 1.0 must also give 15, so
            /// the top of the range does not step past 15. IsFoe(null) must be false without
            /// throwing, and Fehu must have no kill effect.
            /// </summary>
            internal bool hfk()
                {
                    return MagiaEnchantLoot.Coins(0.0) == 5 && MagiaEnchantLoot.Coins(0.5) == 10
                       && MagiaEnchantLoot.Coins(0.999) == 15 && MagiaEnchantLoot.Coins(1.0) == 15
                       && !MagiaEnchantLoot.IsFoe(null) && !MagiaEnchantEffects.HasKill(MagiaRuneId.Fehu);
                }
            /// <summary>
            /// In each tested case Absorb returns the smaller argument: (12, 5) gives 5, (3, 5)
            /// gives 3, (3, 0) gives 0. Ready(5, 5) is true but Ready(5, 4.9) is false, so the
            /// second value must reach the first. When ObjectDB is loaded, the Algiz hash must
            /// resolve to an MrAlgizGuard.
            /// </summary>
            internal bool hfl()
                {
                    return Mathf.Approximately(MagiaEnchantAlgiz.Absorb(12f, 5f), 5f)
                        && Mathf.Approximately(MagiaEnchantAlgiz.Absorb(3f, 5f), 3f)
                        && MagiaEnchantAlgiz.Absorb(3f, 0f) == 0f
                        && MagiaEnchantAlgiz.Ready(5f, 5f) && !MagiaEnchantAlgiz.Ready(5f, 4.9f)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Algiz)
                        && (ObjectDB.instance == null
                            || ObjectDB.instance.GetStatusEffect(MagiaEnchantAlgiz.Hash)
                                   is MrAlgizGuard);
                }
            /// <summary>
            /// Rune 8's amulet has IgniteMelee but not FrostRes, and Blocks(8, freezing) is false.
            /// Its armour has FireRes. Total(3, 4) must be 12, the product of its inputs.
            /// </summary>
            internal bool hfm()
                {
                    var amethyst = MagiaAmuletPassive.AmuletFx(8);
                    return Array.IndexOf(amethyst, MagiaAmuletPassive.Fx.IgniteMelee) >= 0
                        && Array.IndexOf(amethyst, MagiaAmuletPassive.Fx.FrostRes) < 0
                        && !MagiaAmuletPassive.Blocks(8, SEMan.s_statusEffectFreezing)
                        && Array.IndexOf(MagiaAmuletPassive.ArmourFx(8),
                               MagiaAmuletPassive.Fx.FireRes) >= 0
                        && Mathf.Approximately(MagiaEnchantKenaz.Total(3f, 4f), 12f)
                        && MagiaAmuletPassive.Describe(MagiaRuneId.Kenaz).Contains("raz na 5 s");
                }
            /// <summary>
            /// Total(5, 6) = 30 follows the same product as the previous check. When ObjectDB is
            /// loaded, the Kenaz weapon hash must map to MrKenazFlame.
            /// </summary>
            internal bool hfn()
                {
                    return Mathf.Approximately(MagiaEnchantKenaz.Total(5f, 6f), 30f)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Kenaz)
                        && MagiaEnchant.Effect(8, 1).Contains("30")
                        && (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(
                                   MagiaEnchantKenaz.WeaponHash) is MrKenazFlame);
                }
            /// <summary>
            /// VeinCounts is true for (0, 100, 101). Raising the first value to 5 makes it false,
            /// and so does raising the third to 103. AccessTools.Method returns null when the
            /// method is missing, so the last test requires MineRock5.RPC_SetAreaHealth to exist
            /// under that name.
            /// </summary>
            internal bool hfo()
                {
                    return MagiaEnchantLoot.VeinCounts(0f, 100f, 101f)
                        && !MagiaEnchantLoot.VeinCounts(5f, 100f, 101f)
                        && !MagiaEnchantLoot.VeinCounts(0f, 100f, 103f)
                        && AccessTools.Method(typeof(MineRock5), "RPC_SetAreaHealth")
                           != null;
                }
            internal bool hfp()
                {
                    // Local helper: casts the rune to byte and tests whether ArmourFx for it
                    // contains the effect.
                    Func<MagiaRuneId, MagiaAmuletPassive.Fx, bool> ar
                        = (q, f) => Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)q), f) >= 0;
                    // ChainDamage(50) = 10 and HailFrost(40) = 4 fix these ratios at one fifth and
                    // one tenth. Rune 2's armour must have UndeadSlow but neither Hail15 nor
                    // NoWetCold, its amulet must have SummonLong, and Dance needs both weapon and
                    // armour effects.
                    return Mathf.Approximately(MagiaEnchantWeapons.ChainDamage(50f), 10f)
                        && Mathf.Approximately(MagiaAmuletPassive.HailFrost(40f), 4f)
                        && ar((MagiaRuneId)(byte)2, MagiaAmuletPassive.Fx.UndeadSlow)
                        && !ar((MagiaRuneId)(byte)2, MagiaAmuletPassive.Fx.Hail15)
                        && !ar((MagiaRuneId)(byte)2, MagiaAmuletPassive.Fx.NoWetCold)
                        && Array.IndexOf(MagiaAmuletPassive.AmuletFx(2), MagiaAmuletPassive.Fx.SummonLong) >= 0
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Dance)
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Dance);
                }
            /// <summary>
            /// MarkStatus must accept the Ansuz hash on a fresh HitData. Step(3, 15) advances to 4,
            /// and Step(15, 15) stays at 15. NoiseMul is 0.5 whenever the second flag is set,
            /// whatever the first, and 1 when both are false.
            /// </summary>
            internal bool hfr()
                {
                    return MagiaEnchantEffects.MarkStatus(new HitData(), MagiaEnchantAnsuz.Hash, true)
                        && AnsuzMarkRules.Step(3, 15) == 4 && AnsuzMarkRules.Step(15, 15) == 15
                        && Mathf.Approximately(MagiaAmuletPassive.NoiseMul(false, true), 0.5f)
                        && Mathf.Approximately(MagiaAmuletPassive.NoiseMul(true, true), 0.5f)
                        && MagiaAmuletPassive.NoiseMul(false, false) == 1f
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Ansuz)
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Ansuz);
                }
            internal bool hfs()
                {
                    var hd = new HitData();
                    Func<MagiaRuneId, MagiaAmuletPassive.Fx, bool> ar
                        = (q, f) => Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)q), f) >= 0;
                    // Stun with the flag returns true and raises m_staggerMultiplier to at least
                    // 100; without the flag it returns false. FogDensity turns 0.03 into 0.02 only
                    // with the flag. WearRefund(100, 90, true) = 2, that is 20% of the drop of 10;
                    // reversed arguments give 0. Runes 20, 13 and 10 must carry FogSight,
                    // PetsPower and Wear20 on armour.
                    return MagiaEnchantWeapons.Stun(hd, true) && hd.m_staggerMultiplier >= 100f
                        && !MagiaEnchantWeapons.Stun(new HitData(), false)
                        && Mathf.Approximately(MagiaAmuletPassive.FogDensity(0.03f, true), 0.02f)
                        && MagiaAmuletPassive.FogDensity(0.03f, false) == 0.03f
                        && Mathf.Approximately(MagiaAmuletPassive.WearRefund(100f, 90f, true), 2f)
                        && MagiaAmuletPassive.WearRefund(90f, 100f, true) == 0f
                        && ar((MagiaRuneId)(byte)20, MagiaAmuletPassive.Fx.FogSight)
                        && ar((MagiaRuneId)(byte)13, MagiaAmuletPassive.Fx.PetsPower)
                        && ar((MagiaRuneId)(byte)10, MagiaAmuletPassive.Fx.Wear20)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Dagaz)
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Fehu);
                }
            internal bool hfu()
                {
                    // n is carried by ref through the three RunStep calls, so their order matters.
                    float n = 0f;
                    // Trace: start from 0 with the flag true for 2.1, then flag false for 0.5, and
                    // ms must still be at least 2. One more flag-false step of 0.6 must bring ms
                    // to exactly 0.
                    float ms = MagiaEnchantWeapons.RunStep(0f, ref n, true, 2.1f);
                    ms = MagiaEnchantWeapons.RunStep(ms, ref n, false, 0.5f);
                    bool acc = ms >= 2f;
                    ms = MagiaEnchantWeapons.RunStep(ms, ref n, false, 0.6f);
                    var w = new HitData();
                    w.m_damage.m_slash = 60f;
                    // Boost scales slash damage in place: 60 × 1.15 = 69, checked within 0.01. A
                    // factor of 1 must return false.
                    bool boost = MagiaEnchantWeapons.Boost(w, 1.15f)
                                 && Mathf.Abs(w.m_damage.m_slash - 69f) < 0.01f
                                 && !MagiaEnchantWeapons.Boost(w, 1f);
                    Func<MagiaRuneId, MagiaAmuletPassive.Fx, bool> ar
                        = (q, f) => Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)q), f) >= 0;
                    // MannazBonus gives 0.2 for 2, 0.3 for 5 and 0 for 0. In these cases JogFix
                    // and RunFix return the point halfway between their first argument and 1 (0.9
                    // to 0.95, 0.85 to 0.925), and an input already at 1 stays 1.
                    return acc && ms == 0f && boost
                        && Mathf.Approximately(MagiaEnchantWeapons.MannazBonus(2), 0.2f)
                        && Mathf.Approximately(MagiaEnchantWeapons.MannazBonus(5), 0.3f)
                        && MagiaEnchantWeapons.MannazBonus(0) == 0f
                        && Mathf.Approximately(MagiaAmuletPassive.JogFix(0.9f, -0.1f), 0.95f)
                        && Mathf.Approximately(MagiaAmuletPassive.RunFix(0.85f, -0.1f), 0.925f)
                        && MagiaAmuletPassive.JogFix(1f, 0f) == 1f
                        && ar((MagiaRuneId)(byte)22, MagiaAmuletPassive.Fx.Dominate)
                        && ar((MagiaRuneId)(byte)3, MagiaAmuletPassive.Fx.HomeRes)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Ehwaz)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Mannaz)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Shelter)
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Shelter)
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Mannaz);
                }
            internal bool hfw()
                {
                    Type fx = typeof(MagiaAmuletPassive.Fx);
                    Func<MagiaRuneId, MagiaAmuletPassive.Fx, bool> ar
                        = (r, f) => Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)r), f) >= 0;
                    var hd = new HitData();
                    // The same oak key is passed to all three Root calls. They differ only in the
                    // fourth argument: 1000 and 1008.1 must succeed, 1007 must fail. The first
                    // call must also write EihwazHash into hd.
                    const int oak = -424242;
                    bool r1 = MagiaEnchantWeapons.Root(hd, oak, true, 1000f, false);
                    bool r2 = MagiaEnchantWeapons.Root(new HitData(), oak, true, 1007f, false);
                    bool r3 = MagiaEnchantWeapons.Root(new HitData(), oak, true, 1008.1f,
                                  false);
                    var ice = new HitData();
                    // MarkStatus must set the wet hash on an empty hit. A second call on the
                    // now-marked hit, with hash 1, must return false.
                    bool thaw
                        = MagiaEnchantEffects.MarkStatus(ice, SEMan.s_statusEffectWet, true)
                          && ice.m_statusEffectHash == SEMan.s_statusEffectWet
                          && !MagiaEnchantEffects.MarkStatus(ice, 1, true);
                    // The table checks pin effect counts: rune 18's armour has exactly one effect
                    // and rune 19's amulet exactly two. Find("eihwaz.zbroja.plywak") must report
                    // rune 7. FallNeeded flips between 5 and 7 for a first value of 10.
                    // StoreWeight gives 70 for (100, 60) with the flag and leaves 100 without it.
                    return r1 && hd.m_statusEffectHash == MagiaEnchantWeapons.EihwazHash && !r2 && r3
                        && thaw
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Eihwaz)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Laguz)
                        && ar((MagiaRuneId)(byte)9, MagiaAmuletPassive.Fx.FallHalf)
                        && MagiaAmuletPassive.ArmourFx(18).Length
                           == 1
                        && MagiaEnchantFxRules.Find("eihwaz.zbroja.plywak").Rune
                           == 7
                        && ar((MagiaRuneId)(byte)19, MagiaAmuletPassive.Fx.BuilderSafe)
                        && !ar((MagiaRuneId)(byte)19, MagiaAmuletPassive.Fx.Store50)
                        && MagiaAmuletPassive.FallNeeded(10f, 5f)
                        && !MagiaAmuletPassive.FallNeeded(10f, 7f)
                        && Mathf.Approximately(MagiaAmuletPassive.StoreWeight(100f, 60f, true),
                               70f)
                        && MagiaAmuletPassive.StoreWeight(100f, 60f, false) == 100f
                        && MagiaAmuletPassive.IsMaterial("CopperOre")
                        && !MagiaAmuletPassive.IsMaterial("Coins")
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Ingwaz)
                        && MagiaAmuletPassive.AmuletFx(19).Length
                           == 2
                        && fx != null;
                }
            /// <summary>
            /// The groups are joined with the non-short-circuit &amp;, so all three groups are
            /// evaluated even when one fails, while &amp;&amp; still short-circuits inside each
            /// group. Exact float == means the helpers must return these literals exactly: FoodSlow
            /// 0.2 or 0, DesperateMul 0.8 at 20 of 100 and 1 at 30 of 100 or with the flag off.
            /// </summary>
            internal bool hfy()
                {
                    return (MagiaAmuletPassive.FoodSlow(true) == 0.2f
                        && MagiaAmuletPassive.FoodSlow(false) == 0f)
                        & (MagiaAmuletPassive.DesperateMul(true, 20f, 100f) == 0.8f
                        && MagiaAmuletPassive.DesperateMul(true, 30f, 100f) == 1f
                        && MagiaAmuletPassive.DesperateMul(false, 1f, 100f) == 1f
                        && !MagiaEnchantLoot.IsAnimal(null))
                        & (MagiaEnchantEffects.HasKill(MagiaRuneId.Pertho)
                        && !MagiaEnchantEffects.HasKill(MagiaRuneId.Jeran)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Naudiz)
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Pertho)
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Naudiz));
                }
            /// <summary>
            /// GeboEitr returns 15% of its input (40 gives 6, 20 gives 3) and 0 for a negative
            /// input. WatchAlive holds at 11.9 but not at 12.1 for a start of 10. The nine-flag
            /// ArmourNeeded overload must be true for rune 21 with the seventh flag and for rune 1
            /// with the eighth, and false for rune 4 with only the third.
            /// </summary>
            internal bool hfz()
                {
                    return (Mathf.Approximately(MagiaEnchantWeapons.GeboEitr(40f), 6f)
                        && Mathf.Approximately(MagiaEnchantWeapons.GeboEitr(20f), 3f)
                        && MagiaEnchantWeapons.GeboEitr(-5f) == 0f)
                        & (MagiaEnchantEffects.WatchAlive(10f, 11.9f)
                        && !MagiaEnchantEffects.WatchAlive(10f, 12.1f)
                        && !MagiaEnchantEffects.HasKill(MagiaRuneId.Wunjo)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Wunjo)
                        && MagiaEnchantEffects.HasKill(MagiaRuneId.Berkano)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Gebo))
                        & (MagiaAmuletPassive.ArmourNeeded(21, false, false, false, false, false,
                               true, false, false)
                        && !MagiaAmuletPassive.ArmourNeeded(4, false, false, true,
                                false, false, false, false, false)
                        && MagiaAmuletPassive.ArmourNeeded(1, false, false, false,
                               false, false, false, true, false));
                }
            internal bool hga()
                {
                    // ReflectTotal returns 9 for 30 (30%), 13.5 with the first flag also set (9 ×
                    // 1.5), and 0 for 0. With the six-flag overload, rune 9 passes only when the
                    // fifth flag is set as well as the third.
                    bool reflect = (Mathf.Approximately(MagiaAmuletPassive.ReflectTotal(30f, false, true), 9f)
                        && Mathf.Approximately(MagiaAmuletPassive.ReflectTotal(30f, true, true), 13.5f)
                        && MagiaAmuletPassive.ReflectTotal(0f, true, true) == 0f)
                        & (MagiaAmuletPassive.ArmourNeeded(9, false, false, true, false, true)
                        && !MagiaAmuletPassive.ArmourNeeded(9, false, false, true, false, false));
                    // m_pushForce starts at 1, so reading 5 afterwards shows Knock overwrote it
                    // with its third argument.
                    var push = new HitData { m_pushForce = 1f };
                    return reflect
                        & (MagiaEnchantWeapons.Knock(push, true, 5f)
                        && push.m_pushForce == 5f
                        && !MagiaEnchantWeapons.Knock(new HitData(), false, 5f)
                        && MagiaEnchantWeapons.KnockForce() > 0f)
                        & (MagiaEnchantEffects.HasWeapon(MagiaRuneId.Thurisaz)
                        && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Raidho)
                        && MagiaEnchantEffects.HasArmour(MagiaRuneId.Uruz)
                        && (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(
                                   MagiaEnchantWeapons.RaidhoHash) != null));
                }
            internal bool hgb()
                {
                    // ar reads the armour table and sw the amulet table. Both cast the rune to
                    // byte, as the other checks do.
                    Func<MagiaRuneId, MagiaAmuletPassive.Fx, bool> ar
                        = (r, f) => Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)r), f) >= 0;
                    Func<MagiaRuneId, MagiaAmuletPassive.Fx, bool> sw
                        = (r, f) => Array.IndexOf(MagiaAmuletPassive.AmuletFx((byte)r), f) >= 0;
                    // Rune 5's armour covers NoFreezing, IceGrip and FrostRes, and rune 11's
                    // covers NoStagger and NoTar. For the four-flag ArmourNeeded, rune 5 needs the
                    // first flag and rune 11 passes on the fourth. IncomingMulFx with all three
                    // flags must give 0.56.
                    return (ar((MagiaRuneId)(byte)8, MagiaAmuletPassive.Fx.FireRes)
                           && ar((MagiaRuneId)(byte)5, MagiaAmuletPassive.Fx.NoFreezing)
                           && ar((MagiaRuneId)(byte)11, MagiaAmuletPassive.Fx.NoStagger)
                           && ar((MagiaRuneId)(byte)11, MagiaAmuletPassive.Fx.NoTar)
                           && ar((MagiaRuneId)(byte)5, MagiaAmuletPassive.Fx.IceGrip)
                           && ar((MagiaRuneId)(byte)5, MagiaAmuletPassive.Fx.FrostRes))
                           & (!sw((MagiaRuneId)(byte)8, MagiaAmuletPassive.Fx.FrostRes)
                           && sw((MagiaRuneId)(byte)15, MagiaAmuletPassive.Fx.Taken80)
                           && sw((MagiaRuneId)(byte)12, MagiaAmuletPassive.Fx.Noise50))
                           & (MagiaAmuletPassive.ArmourNeeded(5, true, false, false, false)
                           && !MagiaAmuletPassive.ArmourNeeded(5, false, false, false, false)
                           && MagiaAmuletPassive.ArmourNeeded(11, false, false, false, true))
                           & (Mathf.Approximately(MagiaAmuletPassive.IncomingMulFx(true, true, true), 0.56f)
                           && MagiaEnchantEffects.HasArmour(MagiaRuneId.Kenaz)
                           && MagiaEnchantEffects.HasArmour(MagiaRuneId.Isaz));
                }
            internal bool hge()
                {
                    var h = new HitData();
                    // Mark must stamp BlindHash on an empty hit. It must refuse a hit that already
                    // has status hash 5, and refuse any hit when the flag is false.
                    bool mark = MagiaEnchantSowilo.Mark(h, true) && h.m_statusEffectHash
                                == MagiaEnchantSowilo.BlindHash
                                && !MagiaEnchantSowilo.Mark(new HitData { m_statusEffectHash = 5 },
                                    true)
                                && !MagiaEnchantSowilo.Mark(new HitData(), false);
                    return mark & (MagiaEnchantEffects.HasWeapon(MagiaRuneId.Light)
                           && MagiaEnchantEffects.HasArmour(MagiaRuneId.Light))
                           && (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(
                                   MagiaEnchantSowilo.BlindHash) != null);
                }
            internal bool hgf()
                {
                    // n0 is 40 characters long: 39 'a' followed by 'b'.
                    var n0 = new string('a', 39) + "b";
                    var it = new ItemDrop.ItemData
                    {
                        m_shared = new ItemDrop.ItemData.SharedData
                                   { m_name = "$item_sword_iron",
                                     m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon },
                        m_stack = 1
                    };
                    int rune = -1;
                    // Finds the first rune from 0 to 23 that has a cost. If none has one, the
                    // check fails early.
                    for (int r = 0; r < 24 && rune < 0; r++)
                        if (MagiaEnchant.CostFor(r) != null) rune = r;
                    if (rune < 0) return false;
                    var am = new ItemDrop.ItemData
                    {
                        m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" }
                    };
                    // The stamped name is n0 plus one extra character, 41 in all. NameOf is
                    // expected to return n0, so only the first 40 characters are kept.
                    MagiaAmulet.Stamp(am, 0, n0 + "X", 10f);
                    // The width function counts 9 units per character, so a 150-unit limit fits at
                    // most 16 characters including the ellipsis. "krótka" is 54 units wide and
                    // must come back unchanged.
                    Func<string, float> w = s => s.Length * 9f;
                    string cut = MagiaRuneStationPanel.Ellipsis(n0, w, 150f);
                    return MagiaAmulet.NameOf(am) == n0 && MagiaAmulet.CleanName(n0) == n0
                        && MagiaAmulet.TooltipLines(am).Contains(n0)
                        && cut.EndsWith("…") && w(cut) <= 150f && cut.Length > 5
                        && MagiaRuneStationPanel.Ellipsis("krótka", w, 150f) == "krótka";
                }
            /// <summary>
            /// hgh returns 1 for "Amber" and 2 for any other value, null included. hgj returns 99
            /// whatever it is given, and hgi and hgk return their argument as is.
            /// </summary>
            internal int hgh(string pf) { return pf == "Amber" ? 1 : 2; }
            internal string hgi(string pf) { return pf; }
            internal int hgj(string pf) { return 99; }
            internal string hgk(string pf) { return pf; }
        }

        private sealed class aoy
        {
            /// <summary>
            /// Must be assigned before any check runs, because each check appends to it when it
            /// fails.
            /// </summary>
            public StringBuilder sb;
            public aoy()
                {
                }
            internal bool hgp()
                {
                    string wh;
                    // SelfTest fills wh with its explanation, which is copied into the failure
                    // line.
                    bool pure = MagiaEnergySummonRules.SelfTest(out wh);
                    bool tuning = MagiaEnergySummons.ScaleCfg != null
                                  && (bool)MagiaEnergySummons.ScaleCfg.DefaultValue
                                  && (float)MagiaEnergySummons.MinYCfg.DefaultValue == 1f
                                  && (float)MagiaEnergySummons.MaxYCfg.DefaultValue == 5f
                                  && (float)MagiaEnergySummons.RefCfg.DefaultValue == 350f;
                    // Passes at once when scaling is off. Otherwise the rate for the Golem reserve
                    // must not exceed MaxYCfg.Value, and a zero input must give a zero rate.
                    bool rate = !MagiaEnergySummons.ScaleOn || (MagiaEnergySummons.RateFor(
                                    RuneOfAlgiz.SummonTypes.Reserve(RuneOfAlgiz.SummonKind.Golem))
                                <= MagiaEnergySummons.MaxYCfg.Value && MagiaEnergySummons.RateFor(0f)
                                   == 0f);
                    var burden = new EnergyBurdens();
                    // A burden is set under an id from MagiaEnergySummonRules.Id. HasPrefix must
                    // then find "stwor:" on this instance but not on a fresh one, so the id
                    // carries that prefix and the entries do not leak between instances.
                    burden.Set(MagiaEnergySummonRules.Id(1L, 2u), 2f, GraceMode.Decay);
                    bool scoped = burden.HasPrefix("stwor:") && !new EnergyBurdens().HasPrefix("stwor:");
                    if (!(pure && tuning && rate && scoped))
                        sb.AppendLine("    502 stwory: reguły=" + pure + " (" + wh + ") klucze=" + tuning
                                      + " stawka=" + rate + " prefiks=" + scoped);
                    return pure && tuning && rate && scoped;
                }
            internal bool hgq()
                {
                    bool key = MagiaEnergySummons.UlvCfg != null
                               && (float)MagiaEnergySummons.UlvCfg.DefaultValue == 3f;
                    // The flow counts as applied only when summons are on and the scope is 5 or
                    // more.
                    bool applied = MagiaEnergySummons.On && !(MagiaEnergy.Scope < 5);
                    float actual = MagiaEnergySummons.UlvRate;
                    // When applied, the live UlvRate must equal the rule computed from the current
                    // config value; otherwise it must be exactly 0.
                    bool rate = applied ? actual == MagiaEnergySummonRules.UlvRate(true,
                                     MagiaEnergySummons.UlvCfg.Value) : actual == 0f;
                    bool pure = MagiaEnergySummonRules.UlvRate(true, 3f) == 3f
                                && MagiaEnergySummonRules.UlvRate(false, 3f) == 0f;
                    bool price = RuneOfDanceMacabre.SummonTypes.Reserve(
                                     RuneOfDanceMacabre.SummonKind.Ulv) == 0f;
                    if (!(key && rate && pure && price))
                        sb.AppendLine("    503 Ulv: klucz=" + key + " stawka=" + rate + " (" + actual
                                      + ", przepływ=" + applied + ") reguły=" + pure + " cena=" + price);
                    return key && rate && pure && price;
                }
            internal bool hgr()
                {
                    string wh;
                    bool pure = BindFlowRules.SelfTest(out wh);
                    // Active must be false for 4 against 5 and true for 5 against 5. FireOnRelease
                    // is true at 400 of 400 and false at 399.
                    bool gate = !BindFlowRules.Active(true, 4, 5)
                                && BindFlowRules.Active(true, 5, 5);
                    bool rel = BindFlowRules.FireOnRelease(400f, 400f)
                               && !BindFlowRules.FireOnRelease(399f, 400f);
                    // For 50 of 100 the bar has ten cells, five filled, followed by the
                    // percentage.
                    string bar = BindFlowRules.Bar(50f, 100f);
                    bool ok = pure && gate && rel && bar == "[█████░░░░░] 50%";
                    if (!ok)
                        sb.AppendLine("       diag 0.40.306: SelfTest " + pure + " (" + wh
                                      + "), zakres " + gate + ", odpalenie " + rel
                                      + ", pasek \"" + bar + "\"");
                    return ok;
                }
            internal bool hgs()
                {
                    // before is captured so the check can prove a refused hold left the burden
                    // unchanged.
                    float before = MagiaEnergy.Burden;
                    bool off = !MagiaEnergy.BurdenOn;
                    // Because of &&, BurdenHold runs only when the burden system is off.
                    bool held = off && MagiaEnergy.BurdenHold("smoke-forma", 50f);
                    string wh;
                    bool pure = MagiaEnergyBurdenRules.SelfTest(out wh);
                    bool nAlt, sAlt;
                    // NormalizeScope must keep 4 and 5 as they are, with the out flag false for
                    // both.
                    bool scope
                        = MagiaEnergyRules.NormalizeScope(4, out nAlt)
                              == 4 && !nAlt
                          && MagiaEnergyRules.NormalizeScope(5, out sAlt)
                             == 5 && !sAlt;
                    // With the burden on, this passes without further checks. With it off, the
                    // hold must have been refused and the burden left as it was.
                    bool sleeps = !off || (!held && MagiaEnergy.Burden == before);
                    bool keys = MagiaEnergy.BurdenCfg != null
                                && (bool)MagiaEnergy.BurdenCfg.DefaultValue
                                && MagiaEnergy.BurdenGraceCfg != null
                                && (float)MagiaEnergy.BurdenGraceCfg.DefaultValue == 5f;
                    bool ok = pure && scope && sleeps && keys;
                    if (!ok)
                        sb.AppendLine("       diag 0.40.276: SelfTest " + pure + " (" + wh
                                      + "), zakres " + scope + ", wyłączony klucz "
                                      + sleeps + ", klucze " + keys);
                    return ok;
                }
            internal bool hgu()
                {
                    string smoke, wh;
                    // smoke is assigned by the first call before any short-circuit, so it is
                    // always available for the failure message.
                    bool ok = MagiaGlyphPertho.Smoke(out smoke)
                              && MagiaGlyphRecognizer.SelfTest(out wh) == 0
                              && MagiaRuneDraw.PerthoTolerance != null
                              && MagiaGlyphRecognizer.PerthoTolerance
                                 == MagiaRuneDraw.PerthoTolerance.Value;
                    if (!ok) sb.Append(smoke).Append(' ');
                    return ok;
                }
        }

        private sealed class apa
        {
            public string ls;
            public apa()
                {
                }
            internal bool hgv()
                {
                    // SelfTest writes its text into ls. The checks then pin four config defaults
                    // (60, 150, 30, 20), the exact key of the grow-load entry and the display name
                    // of the drain entry. They also require the old carry key in OldKeys and the
                    // listed methods to exist. GetMethod with Static and both visibility flags
                    // finds only static methods, so the last test requires MagiaLmbExtras to have
                    // no static CarryBuff.
                    return EihwazLightStepRules.SelfTest(out ls)
                           && MagiaEihwazLightStep.SecondsCfg != null
                           && (float)MagiaEihwazLightStep.SecondsCfg.DefaultValue == 60f
                           && MagiaEihwazLightStep.MaxSecondsCfg != null
                           && (float)MagiaEihwazLightStep.MaxSecondsCfg.DefaultValue == 150f
                           && MagiaEihwazLightStep.EitrCfg != null
                           && (float)MagiaEihwazLightStep.EitrCfg.DefaultValue == 30f
                           && MagiaEihwazLightStep.YCfg != null
                           && (float)MagiaEihwazLightStep.YCfg.DefaultValue == 20f
                           && MagiaGrowLoad.EihwazCfg != null
                           && MagiaGrowLoad.EihwazCfg.Definition.Key
                              == "ObciazenieEihwazZwinnyKrokYnaSekundeV1"
                           && DrainListRules.Name("utrzymanie:eihwaz-zwinny-krok").Contains
                                  ("zwinny krok")
                           && HasMethods(typeof(MagiaEihwazLightStep), new[] { "JumpPost", "RunPost" })
                           && HasMethods(typeof(MagiaLmbExtras), new[] { "LightStepCast" })
                           && Array.IndexOf(EihwazLightStepRules.OldKeys,
                                  "ObciazenieEihwazUdzwigYnaPoziomV1") >= 0
                           && typeof(MagiaLmbExtras).GetMethod("CarryBuff",
                                  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                              == null;
                }
        }

        private sealed partial class apb
        {
            /// <summary>
            /// The constructor assigns neither sz nor id, so both start as null.
            /// </summary>
            public string sz;
            public string id;
            public apb()
                {
                }
        }
    }
}
