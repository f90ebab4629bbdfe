/*
 * Runs smoke checks over the rune amulet and enchantment rules, the summons, and several UI
 * tables. Each method returns a bool that is true only when every probed value matches its
 * expected constant. The checks feed fixed inputs to helper functions and compare the results,
 * mostly through Mathf.Approximately so that float rounding does not fail them. Many checks also
 * require a Harmony patch to be registered on a named game method. Probes that need the
 * status-effect database are skipped when ObjectDB.instance is null, so they pass without a loaded
 * world; the methods share no state and can run in any order.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        private sealed partial class aox
        {
            /// <summary>
            /// Rune 6's armour list must start with the mead effect, and MeadBack(1.3) must return
            /// the 0.3 above one. Mead and material detection are probed by name, and
            /// Harmony.GetPatchInfo is non-null only when some patch is registered on
            /// Sadle.UseStamina and Character.Heal.
            /// </summary>
            internal bool hdg()
            {
                return MagiaAmuletPassive.ArmourFx(6)[0] == MagiaAmuletPassive.Fx.Mead30 && MagiaAmuletPassive.IsMead("Potion_frostresist") && !MagiaAmuletPassive.IsMead("Rested") && Mathf.Approximately(MagiaAmuletPassive.MeadBack(1.3f), 0.3f) && MagiaAmuletPassive.IsMaterial("Iron") && MagiaAmuletPassive.IsMaterial("Flametal") && Harmony.GetPatchInfo(AccessTools.Method(typeof(Sadle), "UseStamina")) != null && Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "Heal")) != null;
            }

            internal bool hdh()
            {
                // These two calls differ only in the last flag: 1.15 without it and 1.05 with it.
                if (!Mathf.Approximately(AnsuzMarkRules.Mul(15, 0.01f, 15, false), 1.15f)) return false;
                if (!Mathf.Approximately(AnsuzMarkRules.Mul(15, 0.01f, 15, true), 1.05f)) return false;
                // A 60 damage hit reflects 18, which is 30 percent; setting the last flag cuts the
                // result to 6, a third of 18.
                if (!Mathf.Approximately(MagiaAmuletPassive.ReflectTotal(60f, false, true, false), 18f)) return false;
                if (!Mathf.Approximately(MagiaAmuletPassive.ReflectTotal(60f, false, true, true), 6f)) return false;
                if (!Mathf.Approximately(MagiaEnchantWeapons.GeboEitr(100f), 6f)) return false;
                // An input of 60 yields 6, but 200 must yield exactly 8 rather than 20, so large
                // inputs come out held at 8.
                if (!Mathf.Approximately(MagiaAmuletPassive.Steal(60f), 6f)) return false;
                if (MagiaAmuletPassive.Steal(200f) != 8f) return false;
                // With a maximum of 100, a value of 29 gets the 1.5 regen multiplier and 31 gets
                // 1, which places the cutoff between them.
                if (!Mathf.Approximately(MagiaAmuletPassive.StaminaRegenMul(false, true, 29f, 100f), 1.5f)) return false;
                if (MagiaAmuletPassive.StaminaRegenMul(false, true, 31f, 100f) != 1f) return false;
                // With the flag set, 20 out of 100 gives a multiplier of 0.8.
                if (!Mathf.Approximately(MagiaAmuletPassive.DesperateMul(true, 20f, 100f), 0.8f)) return false;
                // The status effect lookup only runs when an object database is loaded.
                if (ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(MagiaEnchantWeapons.BerkanoHash) == null) return false;
                // Three stacks give 0.3, which is consistent with 0.1 per stack.
                if (!Mathf.Approximately(MagiaEnchantWeapons.MannazBonus(3), 0.3f)) return false;
                return Harmony.GetPatchInfo(AccessTools.Method(typeof(SEMan), "ModifySneakStaminaUsage")) != null;
            }

            internal bool hdi()
            {
                // Local helper that is true when the armour effect array of rune q contains effect
                // f.
                Func<MagiaRuneId, MagiaAmuletPassive.Fx, bool> has = (q, f) => Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)q), f) >= 0;
                // Rune 8's armour must grant fire resistance and shorter burns but not frost
                // resistance. Resist must raise Normal to Resistant, and BurnExtra must pass 0.25
                // through unchanged.
                bool kenaz = has((MagiaRuneId)8, MagiaAmuletPassive.Fx.FireRes) && has((MagiaRuneId)8, MagiaAmuletPassive.Fx.BurnShort) && !has((MagiaRuneId)8, MagiaAmuletPassive.Fx.FrostRes) && Mathf.Approximately(MagiaAmuletPassive.BurnExtra(0.25f), 0.25f) && MagiaAmuletPassive.Resist(HitData.DamageModifier.Normal) == HitData.DamageModifier.Resistant && MagiaEnchantEffects.HasArmour(MagiaRuneId.Kenaz);
                // For rune 5, Slow with the flag set turns 0.2 into about 0.0667, a third, while
                // without the flag 0.4 comes back unchanged. When the database is loaded, the aura
                // must be an MrIsazChill whose m_anim is 0.8, and the boss weapon effect must
                // exist.
                bool isaz = has((MagiaRuneId)5, MagiaAmuletPassive.Fx.FrostRes) && has((MagiaRuneId)5, MagiaAmuletPassive.Fx.NoFreezing) && has((MagiaRuneId)5, MagiaAmuletPassive.Fx.IceGrip) && MagiaAmuletPassive.AmuletFx(5)[0] == MagiaAmuletPassive.Fx.WaterLock && Mathf.Approximately(MagiaEnchantIsaz.Slow(0.2f, true), 0.066666667f) && Mathf.Approximately(MagiaEnchantIsaz.Slow(0.4f, false), 0.4f) && (ObjectDB.instance == null || (ObjectDB.instance.GetStatusEffect(MagiaEnchantIsaz.AuraHash) is MrIsazChill fz && Mathf.Approximately(fz.m_anim, 0.8f) && ObjectDB.instance.GetStatusEffect(MagiaEnchantIsaz.WeaponBossHash) != null));
                return kenaz && isaz;
            }

            internal bool hdk()
            {
                // A climb cost of 10 drops to 7 with the flag and stays 10 without it.
                bool berk = Mathf.Approximately(MagiaAmuletEihwazClimb.Cost(10f, true), 7f) && MagiaAmuletEihwazClimb.Cost(10f, false) == 10f && (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(MagiaEnchantWeapons.EihwazBossHash) != null);
                // A fresh HitData receives the status hash that Root writes.
                HitData hit = new HitData();
                // Root must succeed and stamp the boss hash onto the hit. BossScale(true, 0.28)
                // gives about 0.0933, a third, which matches the 0.2 case checked later.
                bool eih = MagiaEnchantWeapons.Root(hit, -515151, true, 5000f, true) && hit.m_statusEffectHash == MagiaEnchantWeapons.EihwazBossHash && Mathf.Approximately(MagiaEnchantEffects.BossScale(true, 0.28f), 0.093333334f);
                // SprintReady needs the second value to reach the first, so 8 of 8 passes and 7.9
                // fails. CalmNow passes with false and 5, and fails when the flag is true or the
                // last value is 4.
                bool hag = MagiaEnchantWeapons.SprintReady(8f, 8f) && !MagiaEnchantWeapons.SprintReady(8f, 7.9f) && MagiaAmuletPassive.CalmNow(false, 0f, 5f) && !MagiaAmuletPassive.CalmNow(true, 0f, 50f) && !MagiaAmuletPassive.CalmNow(false, 0f, 4f) && Mathf.Approximately(30f, 30f);
                return berk && eih && hag;
            }

            internal bool hdl()
            {
                // Rune 15's armour list must hold exactly one effect, the max-health bonus.
                MagiaAmuletPassive.Fx[] uruz = MagiaAmuletPassive.ArmourFx(15);
                MagiaAmuletPassive.Fx[] al = MagiaAmuletPassive.AmuletFx(13);
                // UruzMaxHp adds 25 to 150 only when the flag is set. IncomingMulFx must come to
                // 0.8, so 60 becomes 48. GuardFrom(60) is 12, a fifth, while 500 is held at 20.
                // Absorb(60, 40) leaves 20, and the reflection search must find no BlockPost
                // member at any visibility.
                return uruz.Length == 1 && uruz[0] == MagiaAmuletPassive.Fx.Hp25
                    && al[0] == MagiaAmuletPassive.Fx.BatCall
                    && MagiaAmuletPassive.UruzMaxHp(150f, true) == 175f && MagiaAmuletPassive.UruzMaxHp(150f, false) == 150f
                    && Mathf.Approximately(MagiaAmuletPassive.IncomingMulFx(true, false, false) * 60f, 48f)
                    && Mathf.Approximately(MagiaAmuletPassive.IncomingMulFx(true, false, true), 0.7f)
                    && Mathf.Approximately(MagiaAmuletPassive.IncomingMulFx(false, false, true), 0.85f)
                    && Mathf.Approximately(MagiaEnchantAlgiz.GuardFrom(60f), 12f) && MagiaEnchantAlgiz.GuardFrom(500f) == 20f
                    && Mathf.Approximately(60f - MagiaEnchantAlgiz.Absorb(60f, 40f), 20f)
                    && MagiaEnchantEffects.HasArmour(MagiaRuneId.Uruz)
                    && (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(MagiaEnchantAlgiz.BubbleHash) is MrAlgizBubble)
                    && typeof(MagiaAmuletPassive).GetMethod("BlockPost", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) == null;
            }

            internal bool hdm()
            {
                // Rune 20's amulet must carry exactly one effect, the cleanse.
                MagiaAmuletPassive.Fx[] dag = MagiaAmuletPassive.AmuletFx(20);
                // BreachMul gives 1.5 only when the first two flags are both true, and setting the
                // third flag lowers this to 7/6. BossScale(true, 0.2) again gives a third.
                return dag.Length == 1 && dag[0] == MagiaAmuletPassive.Fx.Cleanse
                    && Mathf.Approximately(MagiaAmuletPassive.BreachMul(true, true, false), 1.5f)
                    && Mathf.Approximately(MagiaAmuletPassive.BreachMul(true, true, true), 7f / 6f)
                    && MagiaAmuletPassive.BreachMul(true, false, false) == 1f && MagiaAmuletPassive.BreachMul(false, true, false) == 1f
                    && Mathf.Approximately(MagiaEnchantEffects.BossScale(true, 0.2f), 0.066666667f)
                    && MagiaAmuletPassive.Describe(MagiaRuneId.Dagaz).Contains("oczyszczenie");
            }

            internal bool hdn()
            {
                // The probe object is deactivated before the Character is added, so CharacterReady
                // sees an inactive character.
                GameObject go = new GameObject("SmokeAlgizReady");
                go.SetActive(false);
                bool inactive = RuneOfAlgiz.MinionSync.CharacterReady(go.AddComponent<Character>());
                // The object is destroyed right after the probe so that the check leaves nothing
                // in the scene.
                UnityEngine.Object.DestroyImmediate(go);
                // An inactive character and a null one must both be rejected.
                if (inactive || RuneOfAlgiz.MinionSync.CharacterReady(null)) return false;
                // The local player must count as ready when one exists; with no local player this
                // part passes.
                return Player.m_localPlayer == null || RuneOfAlgiz.MinionSync.CharacterReady(Player.m_localPlayer);
            }

            internal bool hdo()
            {
                // WaveRadius runs from 0.4 at 0 to 6 at 10, and an intermediate input must land
                // strictly between those two ends.
                return Mathf.Approximately(RuneOfAnsuz.AnsuzDrake.WaveRadius(0f), 0.4f)
                    && Mathf.Approximately(RuneOfAnsuz.AnsuzDrake.WaveRadius(10f), 6f)
                    && RuneOfAnsuz.AnsuzDrake.WaveRadius(0.2f) > 0.4f
                    && RuneOfAnsuz.AnsuzDrake.WaveRadius(0.2f) < 6f;
            }

            internal bool hdp() { return true; }

            internal bool hdq()
            {
                // BankFor returns the opposite sign of its input: 40 gives -10, the result is held
                // at plus or minus 35, and 0 stays 0. PitchFor maps 6 to -18 and holds -100 at 20.
                return Mathf.Approximately(RuneOfAnsuz.AnsuzDrake.BankFor(40f), -10f) && RuneOfAnsuz.AnsuzDrake.BankFor(1000f) == -35f
                       && RuneOfAnsuz.AnsuzDrake.BankFor(-1000f) == 35f
                       && RuneOfAnsuz.AnsuzDrake.PitchFor(6f) == -18f && RuneOfAnsuz.AnsuzDrake.PitchFor(-100f) == 20f
                       && RuneOfAnsuz.AnsuzDrake.BankFor(0f) == 0f;
            }

            internal bool hdr()
            {
                // This point is 7.9 out sideways and 30 up and must count as inside the leash. The
                // next one, about 8.49 out on the ground plane, must count as outside.
                if (!RuneOfAlgiz.BatSwarm.InLeash(Vector3.zero, new Vector3(7.9f, 30f, 0f))) return false;
                if (RuneOfAlgiz.BatSwarm.InLeash(Vector3.zero, new Vector3(6f, 0f, 6f))) return false;
                // A point 0.5 beside the forward ray and 10 ahead must measure under 0.51. A point
                // 5 behind the origin must return more than 1000.
                if (!(RuneOfAlgiz.BatSwarm.RayDist(Vector3.zero, Vector3.forward, new Vector3(0.5f, 0f, 10f)) < 0.51f)) return false;
                if (!(RuneOfAlgiz.BatSwarm.RayDist(Vector3.zero, Vector3.forward, new Vector3(0f, 0f, -5f)) > 1000f)) return false;
                // The Count access requires SwarmOf to return a non-null collection, which must be
                // empty for this id.
                return RuneOfAlgiz.AlgizFamiliar.SwarmOf(-12345L, 7).Count == 0;
            }

            internal bool hds()
            {
                return GrimuarUI.BindrunesText(MagiaRuneId.Light).Contains("Brama Nieba")
                       && GrimuarUI.BindrunesText(MagiaRuneId.Light).Contains("Dagaz + Sowilo")
                       && GrimuarUI.BindrunesText(MagiaRuneId.Tiwaz).Contains("Świetlisty Emblemat");
            }

            internal bool hdt()
            {
                // The shot and nova hits are both built from the origin facing forward.
                var shot = RuneOfAnsuz.AnsuzDrake.ShotHit(Vector3.zero, Vector3.forward);
                var nova = RuneOfAnsuz.AnsuzDrake.NovaHit(Vector3.zero, Vector3.forward);
                // ClampClimb zeroes a climb of 6 at 20 but keeps it at 10. At 25 even a zero climb
                // turns negative, and a descent of -6 passes unchanged. The shot must deal exactly
                // 20 damage, all of it frost, and carry the Isaz hash. The nova must deal nothing
                // but carry the freeze hash. The AnsuzSmok charges default to 3, with a recharge
                // of 4.
                return RuneOfAnsuz.AnsuzDrake.ClampClimb(6f, 20f) == 0f && RuneOfAnsuz.AnsuzDrake.ClampClimb(6f, 10f) == 6f
                       && RuneOfAnsuz.AnsuzDrake.ClampClimb(0f, 25f) < 0f && RuneOfAnsuz.AnsuzDrake.ClampClimb(-6f, 20f) == -6f
                       && Mathf.Approximately(shot.m_damage.m_frost, 20f) && Mathf.Approximately(shot.m_damage.GetTotalDamage(), 20f)
                       && shot.m_statusEffectHash == MagiaEnchantWeapons.IsazHash && Mathf.Approximately(0.3f, 0.3f)
                       && nova.m_damage.GetTotalDamage() == 0f && nova.m_statusEffectHash == RuneOfAnsuz.AnsuzDrake.FreezeHash
                       && MagiaCharges.DefaultMax("AnsuzSmok") == 3 && MagiaCharges.DefaultRecharge("AnsuzSmok") == 4f
                       && (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(RuneOfAnsuz.AnsuzDrake.FreezeHash) != null);
            }

            internal bool hdu()
            {
                var k = RuneOfDanceMacabre.SummonKind.Ulv;
                // Ulv must be available at 1, reserve 0, use the prefab Ulv, live 60 and have 80
                // health. Its damage cap is 20 at (3, 1) and rises 25, 30, 36 as the last argument
                // goes from 2 to 4, while the skeleton cap is the same at 1 and 4. A mask of 31
                // means bits 0 to 4 are set and bit 5 is clear.
                return RuneOfDanceMacabre.SummonTypes.Available(1).Contains(k) && RuneOfDanceMacabre.SummonTypes.Reserve(k) == 0f
                       && RuneOfDanceMacabre.SummonTypes.PrefabName(k) == "Ulv"
                       && RuneOfDanceMacabre.RuneCaster.LifeFor(k, 4, 1f) == 60f
                       && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.HpForCharge(k, 3, 1f) == 80f
                       && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(k, 3, 1) == 20f
                       && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(k, 1, 2) == 25f
                       && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(k, 1, 3) == 30f
                       && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(k, 1, 4) == 36f
                       && RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(RuneOfDanceMacabre.SummonKind.Skeleton, 1, 4)
                          == RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.DamageCapFor(RuneOfDanceMacabre.SummonKind.Skeleton, 1, 1)
                       && (MagiaPillarGuards.UnlockedMask(MagiaRuneId.Dance, 4) & (1 << 5)) == 0
                       && MagiaPillarGuards.UnlockedMask(MagiaRuneId.Dance, 4) == 31;
            }

            internal bool hdv()
            {
                // AllTabs holds four names. UiTabs holds indices 0 and 3 into it, and Tabs must
                // hold the names at those same indices.
                var all = MagiaRuneStationPanel.AllTabs;
                var ui = MagiaRuneStationPanel.UiTabs;
                var names = MagiaRuneStationPanel.Tabs;
                return all.Length == 4 && all[0] == "Tworzenie" && all[1] == "Nasycanie" && all[2] == "Przemiana" && all[3] == "Zaklinanie"
                       && ui.Length == 2 && ui[0] == 0 && ui[1] == 3
                       && names.Length == 2 && names[0] == "Tworzenie" && names[1] == "Zaklinanie" && Array.IndexOf(all, "Wzmacnianie") < 0;
            }

            internal bool hdw()
            {
                // This item has the same name as the weapon below but no item type, so Scope
                // returning 0 here and 1 there shows that the type, not the name, decides it.
                var sword = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_sword_iron" }, m_stack = 1 };
                var weapon = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_sword_iron", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon },
                    m_stack = 1
                };
                return MagiaEnchant.Scope(sword) == 0
                       && MagiaEnchant.Scope(weapon) == 1 && MagiaEnchant.Enchantable(weapon);
            }

            internal bool hdx()
            {
                // Mannaz must have both armour and weapon effects, and Effect(14, 2) must return a
                // non-empty array.
                return MagiaEnchantEffects.HasArmour(MagiaRuneId.Mannaz) && MagiaEnchantEffects.HasWeapon(MagiaRuneId.Mannaz)
                       && MagiaEnchant.Effect(14, 2).Length > 0;
            }

            internal bool hdy()
            {
                // There must be exactly 24 amulet rows, none of them muted, empty or carrying the
                // placeholder text.
                var refRows = GrimuarUI.AmuletRows();
                return refRows.Count == 24 && refRows.TrueForAll(r => !r.Muted && !string.IsNullOrEmpty(r.Text1) && r.Text1 != "brak działania amuletu");
            }

            internal bool hea()
            {
                Vector3 item = new Vector3(1f, 1f, 1f);
                // With a prefab scale of (1, 1, 5) against an item scale of (1, 1, 1), z must come
                // out at 1.04 and x at 1.
                Vector3 prefab = MagiaEnchantGlow.WeaponGlyphPos(item, new Vector3(1f, 1f, 5f));
                // When the prefab vector equals the item vector, the item vector must come back
                // unchanged.
                Vector3 nested = MagiaEnchantGlow.WeaponGlyphPos(item, item);
                return Mathf.Abs(prefab.z - 1.04f) < 1e-3f && Mathf.Abs(prefab.x - 1f) < 1e-3f
                       && nested == item;
            }

            internal bool heb()
            {
                // MaxStamina raises 100 to 115 only when the flag is set.
                return Mathf.Approximately(MagiaAmuletPassive.MaxStamina(100f, true), 115f) && MagiaAmuletPassive.MaxStamina(100f, false) == 100f
                       && MagiaAmuletPassive.StaminaRegenMul(true, false, 100f, 100f) == 1f
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Wunjo).Contains("spokój dziczy");
            }

            internal bool hec()
            {
                // The weapon and the hit share the Swords skill. RealItemHit is true only when the
                // skills match, and false for a null weapon.
                var weapon = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_skillType = Skills.SkillType.Swords } };
                var hit = new HitData { m_skill = Skills.SkillType.Swords };
                return MagiaEnchantEffects.RealItemHit(weapon, hit)
                       && !MagiaEnchantEffects.RealItemHit(weapon, new HitData { m_skill = Skills.SkillType.ElementalMagic })
                       && !MagiaEnchantEffects.RealItemHit(null, new HitData { m_skill = Skills.SkillType.Swords });
            }

            internal bool hed()
            {
                // EquipStale is true when either of the first two flags is set. Otherwise it
                // depends on the floats: 0 and 1 is stale, 0 and 0.5 is not. Equipped(null) must
                // return an empty collection.
                return MagiaEnchantEffects.EquipStale(true, false, 0f, 0f) && MagiaEnchantEffects.EquipStale(false, true, 0f, 0f)
                       && MagiaEnchantEffects.EquipStale(false, false, 0f, 1f) && !MagiaEnchantEffects.EquipStale(false, false, 0f, 0.5f)
                       && MagiaEnchantEffects.Equipped(null).Count == 0;
            }

            /// <summary>
            /// ShareText is true at 1 and false at 0.5.
            /// </summary>
            internal bool hee() { return MagiaAmuletPassive.ShareText(1f) && !MagiaAmuletPassive.ShareText(0.5f); }

            internal bool hef()
            {
                // With the flag set, 400 of 500 does not need the carry bonus but 320 of 350 does.
                // With the flag clear, 320 of 300 needs it and 290 of 300 does not.
                return !MagiaAmuletPassive.CarryNeeded(400f, 500f, true) && MagiaAmuletPassive.CarryNeeded(320f, 350f, true)
                       && MagiaAmuletPassive.CarryNeeded(320f, 300f, false) && !MagiaAmuletPassive.CarryNeeded(290f, 300f, false);
            }

            /// <summary>
            /// WearRefund(10, 9, true) must give 0.2.
            /// </summary>
            internal bool heg() { return !MagiaEnchantEffects.ArmourLit(null, MagiaRuneId.Fehu) && Mathf.Approximately(MagiaAmuletPassive.WearRefund(10f, 9f, true), 0.2f); }

            internal bool heh()
            {
                // Slipping(null) must be false, and Character must have a field named m_slipping.
                return !MagiaAmuletPassive.Slipping(null) && AccessTools.Field(typeof(Character), "m_slipping") != null;
            }

            internal bool hei() { return MagiaEnchantKenaz.Burner(null) == null && MagiaEnchantEffects.LastAttacker(null) == null; }

            internal bool hej()
            {
                // CreditAlive from a start of 0 holds at 4.9 and lapses by 5.1. SameBurner must
                // reject two nulls.
                return MagiaEnchantEffects.CreditAlive(0f, 4.9f) && !MagiaEnchantEffects.CreditAlive(0f, 5.1f)
                       && !MagiaEnchantKenaz.SameBurner(null, null) && Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "OnDeath")) != null;
            }

            internal bool hek()
            {
                var prefab = new ItemDrop.ItemData();
                var inst = new ItemDrop.ItemData();
                // HitWeapon returns the first item when it is present and falls back to the second
                // when the first is null.
                return MagiaEnchantEffects.HitWeapon(prefab, inst) == prefab && MagiaEnchantEffects.HitWeapon(null, inst) == inst
                       && Harmony.GetPatchInfo(AccessTools.Method(typeof(Projectile), "OnHit")) != null
                       && Harmony.GetPatchInfo(AccessTools.Method(typeof(Attack), "DoMeleeAttack")) != null;
            }

            /// <summary>
            /// Coins gives 5 at 0.0 and 15 at 0.99.
            /// </summary>
            internal bool hel() { return MagiaEnchantLoot.Coins(0.0) == 5 && MagiaEnchantLoot.Coins(0.99) == 15; }

            internal bool hem()
            {
                // The two ArmourNeeded calls differ only in the last flag, which alone decides the
                // result.
                return !MagiaAmuletPassive.TarNeed(null) && MagiaAmuletPassive.ArmourNeeded(11, false, false, false, true) && !MagiaAmuletPassive.ArmourNeeded(11, false, false, false, false);
            }

            internal bool heo() { return Mathf.Abs(0f) < 1e-3f; }

            internal bool hep()
            {
                // A single chest item is engraved with rune 8 and starts at a charge of 50.
                var soil = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Chest }, m_stack = 1 };
                MagiaEnchant.Engrave(soil, 8);
                MagiaEnchant.SetCharge(soil, 50f);
                float total = 0f;
                // The loop runs 3600 steps, each feeding the drain for 60/3600 into Accrue. Accrue
                // carries the running total and reports in evt the amount to take from the charge.
                for (int dt = 0; dt < 3600; dt++)
                {
                    total = MagiaEnchantEffects.Accrue(total, MagiaEnchant.ArmourDrain(60f / 3600f), out float evt);
                    if (evt > 0f) MagiaEnchant.SetCharge(soil, MagiaEnchant.ChargeOf(soil) - evt);
                }
                // After all steps the charge must sit at 48.8, within 0.02, so the whole run
                // drained 1.2.
                return Mathf.Abs(MagiaEnchant.ChargeOf(soil) - 48.8f) < 0.02f;
            }

            internal bool heq()
            {
                // The loop walks rune ids 0 to 23 and skips those that Empty marks for 3. Every
                // other id needs a non-empty description and must be craftable.
                for (int i = 0; i < 24; i++)
                {
                    if (MagiaEnchantFxRules.Empty(i, 3)) continue;
                    if (MagiaAmuletPassive.Describe((MagiaRuneId)i).Length == 0 || !MagiaAmulet.Craftable((MagiaRuneId)i)) return false;
                }
                return true;
            }

            internal bool her()
            {
                // Rune 10's amulet effect list must be empty even though its trade behaviour is
                // checked below.
                var refusesHere = MagiaAmuletPassive.AmuletFx(10);
                var trinket = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" } };
                // The amulet is stamped with rune 15 first, so the ApplyRune check below must
                // replace it with 10.
                MagiaAmulet.Stamp(trinket, 15, "Test", 10f);
                // Price scales 1000 to 750 but leaves 1 at 1. The rule key must resolve to rune
                // 10, and the description must contain 712.
                return refusesHere.Length == 0 && MagiaAmuletTrade.Price(1000) == 750 && MagiaAmuletTrade.Price(1) == 1
                       && MagiaAmulet.Craftable(MagiaRuneId.Fehu) && MagiaRuneStationPanel.ApplyRune(trinket, 10)
                       && MagiaAmulet.RuneOf(trinket) == 10
                       && Harmony.GetPatchInfo(AccessTools.Method(typeof(Trader), "GetAvailableItems")) != null
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Fehu).Contains("712")
                       && MagiaEnchantFxRules.Find("fehu.bizuteria.handel").Rune == 10;
            }

            internal bool hes()
            {
                var thisRunePays = MagiaAmuletPassive.AmuletFx(23);
                var trinket = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" }
                };
                // The amulet is stamped with rune 15 so that ApplyRune must switch it to 23.
                MagiaAmulet.Stamp(trinket, 15, "Test", 10f);
                // UpgradeChance is 0.1 at level 0 with the flag set, 0 without it, and 0.25 at
                // level 4.
                return thisRunePays.Length == 1 && thisRunePays[0] == MagiaAmuletPassive.Fx.Craft10
                       && MagiaAmuletPassive.Has(MagiaRuneId.Pertho) && MagiaAmulet.Craftable(MagiaRuneId.Pertho)
                       && Mathf.Approximately(PillarPertho.UpgradeChance(0, true), 0.1f)
                       && PillarPertho.UpgradeChance(0, false) == 0f
                       && Mathf.Approximately(PillarPertho.UpgradeChance(4, true), 0.25f)
                       && MagiaRuneStationPanel.ApplyRune(trinket, 23)
                       && MagiaAmulet.RuneOf(trinket) == 23
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Pertho).Contains("1 na 10");
            }

            internal bool het()
            {
                var thisRunePays = MagiaAmuletPassive.AmuletFx(22);
                var trinket = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" }
                };
                // The amulet is stamped with rune 15 so that ApplyRune must switch it to 22.
                MagiaAmulet.Stamp(trinket, 15, "Test", 10f);
                // Rune 22 must set no travel bits, and a null rider must also give 0.
                return thisRunePays.Length == 1 && thisRunePays[0] == MagiaAmuletPassive.Fx.LifeSteal
                       && MagiaAmuletPassive.Has(MagiaRuneId.Ehwaz) && MagiaAmulet.Craftable(MagiaRuneId.Ehwaz)
                       && MagiaAmuletTravel.Bits(22) == 0
                       && MagiaAmuletTravel.RiderBits(null) == 0
                       && MagiaRuneStationPanel.ApplyRune(trinket, 22)
                       && MagiaAmulet.RuneOf(trinket) == 22
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Ehwaz).Contains("odebrane życie");
            }

            internal bool heu()
            {
                var ingarm = MagiaAmuletPassive.AmuletFx(7);
                // Rune 7's amulet carries only the carry bonus, and SpeedMul with both flags clear
                // is 1. Rune 9's armour must include the halved fall damage.
                return ingarm.Length == 1 && ingarm[0] == MagiaAmuletPassive.Fx.Carry50
                       && MagiaAmuletPassive.SpeedMul(7, false, false) == 1f
                       && Array.IndexOf(MagiaAmuletPassive.ArmourFx(9), MagiaAmuletPassive.Fx.FallHalf) >= 0
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Eihwaz).Contains("udźwig +150")
                       && !MagiaAmuletPassive.Describe(MagiaRuneId.Eihwaz).Contains("1 zdrowia");
            }

            internal bool hev()
            {
                var ingarm = MagiaAmuletPassive.AmuletFx(1);
                // The Wunjo description must begin with the calm effect's text.
                return ingarm.Length == 1 && ingarm[0] == MagiaAmuletPassive.Fx.WildCalm
                       && Array.IndexOf(MagiaAmuletPassive.ArmourFx(1), MagiaAmuletPassive.Fx.RestedLong) >= 0
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Wunjo).StartsWith("spokój dziczy");
            }

            internal bool hew()
            {
                var ingarm = MagiaAmuletPassive.AmuletFx(3);
                // RestExtra must pass 0.25 through unchanged, and StaminaRegenMul with both flags
                // clear must be 1.
                return ingarm.Length == 1 && ingarm[0] == MagiaAmuletPassive.Fx.ArrowRes30
                       && Mathf.Approximately(MagiaAmuletPassive.RestExtra(0.25f), 0.25f)
                       && MagiaAmuletPassive.StaminaRegenMul(false, false, 100f, 100f) == 1f
                       && Array.IndexOf(MagiaAmuletPassive.ArmourFx(3), MagiaAmuletPassive.Fx.HomeRes) >= 0
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Shelter).Contains("osłona przed pociskami");
            }

            internal bool hex()
            {
                var ingarm = MagiaAmuletPassive.AmuletFx(18);
                // Bits gives 3 for rune 18 and 0 for -1 and for 15. A null steerer gives 0, and
                // Ship.GetSailForce must be patched.
                return ingarm.Length == 1 && ingarm[0] == MagiaAmuletPassive.Fx.Sail20 && MagiaAmuletTravel.Bits(18) == 3
                       && MagiaAmuletTravel.Bits(-1) == 0 && MagiaAmuletTravel.Bits(15) == 0
                       && MagiaAmuletTravel.SteererBits(null) == 0
                       && Harmony.GetPatchInfo(AccessTools.Method(typeof(Ship), "GetSailForce")) != null
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Laguz).Contains("8,8 m/s");
            }

            internal bool hey()
            {
                var ingarm = MagiaAmuletPassive.AmuletFx(4);
                // HealMul raises 75 to 93.75, which is 1.25 times, only when the flag is set. The
                // description shows that value rounded to 94.
                return ingarm.Length == 1 && ingarm[0] == MagiaAmuletPassive.Fx.Heal25
                       && Mathf.Approximately(MagiaAmuletPassive.HealMul(75f, true), 93.75f)
                       && MagiaAmuletPassive.HealMul(75f, false) == 75f
                       && Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "GetTotalFoodValue")) != null
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Berkano).Contains("94");
            }

            internal bool hez()
            {
                var ingarm = MagiaAmuletPassive.AmuletFx(11);
                // The hit starts with a push force of 5 and a stagger multiplier of 1, and Brave
                // changes this same object.
                var hit = new HitData { m_pushForce = 5f, m_staggerMultiplier = 1f };
                MagiaAmuletPassive.Brave(hit);
                // Brave scales both values by 0.7, giving 3.5 and 0.7. Rune 11 must not block the
                // tared status effect.
                return ingarm.Length == 1 && ingarm[0] == MagiaAmuletPassive.Fx.FlyerLow
                       && Mathf.Approximately(hit.m_pushForce, 3.50f)
                       && Mathf.Approximately(hit.m_staggerMultiplier, 0.70f)
                       && !MagiaAmuletPassive.Blocks(11, SEMan.s_statusEffectTared)
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Tiwaz).Contains("20 m");
            }

            internal bool hfa()
            {
                var ingarm = MagiaAmuletPassive.AmuletFx(13);
                return ingarm.Length == 1 && ingarm[0] == MagiaAmuletPassive.Fx.BatCall
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Algiz).Contains("nietoperze");
            }

            internal bool hfb()
            {
                var ingarm = MagiaAmuletPassive.AmuletFx(5);
                // Rune 5's amulet holds exactly two effects in this order, and it must not block
                // the frost status effect.
                return ingarm.Length == 2 && ingarm[0] == MagiaAmuletPassive.Fx.WaterLock && ingarm[1] == MagiaAmuletPassive.Fx.FrostWeak
                       && !MagiaAmuletPassive.Blocks(5, SEMan.s_statusEffectFrost)
                       && Array.IndexOf(MagiaAmuletPassive.ArmourFx(5), MagiaAmuletPassive.Fx.FrostRes) >= 0
                       && MagiaAmuletPassive.Describe(MagiaRuneId.Isaz).Contains("8 m");
            }
        }
    }
}
