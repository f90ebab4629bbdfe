/*
 * Smoke checks for the rune magic code. Each private static predicate builds small in-memory
 * items, Unity objects or plain numbers, then calls the enchant, amulet, altar, rune-plugin,
 * config, UI-layout and logging helpers. It returns true only when every result matches a
 * hard-coded expected value. Most checks are pure. PillarGhostOk and MaxStackOk create Unity
 * objects and destroy them in finally blocks. SiteLogOnceOk advances the class counter
 * s_siteRuns580 so that each run logs under a fresh site name.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using RuneOfEihwaz;
using BepInEx.Configuration;
using UnityEngine;
using MagiaRuniczna.Core;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        /// <summary>
        /// Covers the enchant-level readers, legacy migration, the enable toggle, amulet pack
        /// strings, icon state codes, panel ordering and the rune book text.
        /// </summary>
        private static bool EnchantLevelsOk()
        {
            // The chest carries only the legacy rune key and version "1", with no effect, level or
            // essence keys, so the first assertions test what the readers derive from the rune
            // alone.
            ItemDrop.ItemData chest=new ItemDrop.ItemData{m_shared=new ItemDrop.ItemData.SharedData{m_itemType=ItemDrop.ItemData.ItemType.Chest,m_name="smoke"},m_stack=1,m_customData=new Dictionary<string,string>()};
            chest.m_customData["MR_Ench_Rune"]=9.ToString();
            chest.m_customData["MR_Ench_Ver"]="1";
            bool ok=MagiaEnchant.RuneOf(chest)==9&&MagiaEnchantLevels.FxIdOf(chest)=="raidho.zbroja.miekkie_ladowanie"&&MagiaEnchantLevels.LevelOf(chest)==2;
            // EnsureMigrated must return true and leave the rune key unchanged. Afterwards the
            // item must still read level 2 and report zero essence spent.
            ok&=MagiaEnchantLevels.EnsureMigrated(chest)&&chest.m_customData["MR_Ench_Rune"]==9.ToString()&&MagiaEnchantLevels.LevelOf(chest)==2&&MagiaEnchantLevels.SpentOf(chest)==0;
            ItemDrop.ItemData weapon=new ItemDrop.ItemData{m_shared=new ItemDrop.ItemData.SharedData{m_itemType=ItemDrop.ItemData.ItemType.OneHandedWeapon,m_name="smoke"},m_stack=1};
            // Engraving rune 15 on a one-handed weapon must yield the uruz weapon effect, at least
            // level 1, enabled by default.
            MagiaEnchant.Engrave(weapon,15);
            ok&=MagiaEnchantLevels.FxIdOf(weapon)=="uruz.bron.byczy_cios"&&MagiaEnchantLevels.LevelOf(weapon)>=1&&MagiaEnchantLevels.Enabled(weapon);
            // A disabled item must also stop reporting Lit. The item is re-enabled afterwards.
            MagiaEnchantLevels.SetEnabled(weapon,false);
            ok&=!MagiaEnchantLevels.Enabled(weapon)&&!MagiaEnchant.Lit(weapon);
            MagiaEnchantLevels.SetEnabled(weapon,true);
            ItemDrop.ItemData amulet=new ItemDrop.ItemData{m_shared=new ItemDrop.ItemData.SharedData{m_name="$item_magiaruniczna_amulet"}};
            MagiaAmulet.Stamp(amulet,7,"Smoke",10f);
            // Unpack receives "MRFX:<effect>:<level>:<spent>". The test expects the spent value 17
            // to be adopted, while the effect reported afterwards is zwinnosc_cisu rather than the
            // brzemie_cisu named in the string.
            MagiaEnchantLevels.Unpack(amulet,"MRFX:eihwaz.bizuteria.brzemie_cisu:3:17");
            ok&=MagiaEnchantLevels.FxIdOf(amulet)=="eihwaz.bizuteria.zwinnosc_cisu"&&MagiaEnchantLevels.SpentOf(amulet)==17;
            ItemDrop.ItemData amulet2=new ItemDrop.ItemData{m_shared=new ItemDrop.ItemData.SharedData{m_name="$item_magiaruniczna_amulet"}};
            MagiaAmulet.Stamp(amulet2,15,"Smoke",10f);
            // An empty pack string must leave the effect derived from the stamped rune 15: uruz
            // skora_tura at level 3.
            MagiaEnchantLevels.Unpack(amulet2,"");
            // The single & evaluates both sides. The StateCode cases pin the encoding: 5 enabled
            // gives 105, 5 disabled gives 5, and -1 stays -1 even when enabled. Order must rank a
            // lower first argument earlier, and setting the third flag must sort later.
            return (ok&(MagiaEnchantLevels.FxIdOf(amulet2)=="uruz.bizuteria.skora_tura"&&MagiaEnchantLevels.LevelOf(amulet2)==3))
                &&!MagiaAmuletWear.WearKeysOn
                &&MagiaEnchantLevelFx.CapAttached()
                &&MagiaEnchantIcons.StateCode(5,true)==105
                &&MagiaEnchantIcons.StateCode(5,false)==5
                &&MagiaEnchantIcons.StateCode(-1,true)==-1
                &&MagiaEnchantPanel.Order(1,false,false)<MagiaEnchantPanel.Order(2,false,false)
                &&MagiaEnchantPanel.Order(0,true,false)<MagiaEnchantPanel.Order(0,true,true)
                &&MagiaEnchantLevels.BookText(7).Contains("Pływak");
        }

        /// <summary>
        /// A legacy legs item (rune 9, version 1) must resolve its effect without an explicit
        /// effect key. Every enchant and amulet custom-data key in the list must survive
        /// MagiaUpgradeKeep.
        /// </summary>
        private static bool UpgradeKeepOk()
        {
            ItemDrop.ItemData legs=new ItemDrop.ItemData{m_shared=new ItemDrop.ItemData.SharedData{m_itemType=ItemDrop.ItemData.ItemType.Legs,m_name="smoke"},m_stack=1,m_customData=new Dictionary<string,string>()};
            legs.m_customData["MR_Ench_Rune"]=9.ToString(CultureInfo.InvariantCulture);
            legs.m_customData["MR_Ench_Ver"]="1";
            bool ok=MagiaEnchantLevels.FxIdOf(legs)=="raidho.zbroja.miekkie_ladowanie"&&!MagiaEnchantLevels.HasFxKey(legs)&&MagiaEnchantLevels.LevelOf(legs)==2;
            // ok&= is applied per key, so all nine keys are checked and any single miss fails the
            // result.
            foreach(string key in new[]{"MR_Ench_Efekt","MR_Ench_Poziom","MR_Ench_Esencja","MR_Ench_Wl","mr_amulet_efekt","mr_amulet_poziom","mr_amulet_esencja","MR_Ench_Rune","mr_amulet_runa"})
                ok&=MagiaUpgradeKeep.Keeps(key);
            return ok;
        }

        /// <summary>
        /// True when fx occurs anywhere in the amulet effect array for the rune cast to byte.
        /// Array.IndexOf returns -1 when fx is absent.
        /// </summary>
        private static bool AmuletHasFx(MagiaRuneId rune,MagiaAmuletPassive.Fx fx)
        {
            return Array.IndexOf(MagiaAmuletPassive.AmuletFx((byte)rune),fx)>=0;
        }

        /// <summary>
        /// Same lookup as AmuletHasFx, against the armour effect array.
        /// </summary>
        private static bool ArmourHasFx(MagiaRuneId rune,MagiaAmuletPassive.Fx fx)
        {
            return Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)rune),fx)>=0;
        }

        private static bool AmuletHasFxAgain(MagiaRuneId rune,MagiaAmuletPassive.Fx fx)
        {
            return Array.IndexOf(MagiaAmuletPassive.AmuletFx((byte)rune),fx)>=0;
        }

        private static bool ArmourHasFxAgain(MagiaRuneId rune,MagiaAmuletPassive.Fx fx)
        {
            return Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)rune),fx)>=0;
        }

        /// <summary>
        /// Takes the rune as a plain int and passes it to AmuletFx uncast.
        /// </summary>
        private static bool AmuletHasFxById(int rune,MagiaAmuletPassive.Fx fx)
        {
            return Array.IndexOf(MagiaAmuletPassive.AmuletFx(rune),fx)>=0;
        }

        private static bool ArmourHasFxThird(MagiaRuneId rune,MagiaAmuletPassive.Fx fx)
        {
            return Array.IndexOf(MagiaAmuletPassive.ArmourFx((byte)rune),fx)>=0;
        }

        /// <summary>
        /// Builds a stack-of-one item carrying the rune key. A non-null fx also writes the effect,
        /// level "2" and essence "7". Passing null produces a legacy-style item with only the rune.
        /// </summary>
        private static ItemDrop.ItemData SmokeItem591(ItemDrop.ItemData.ItemType type,int rune,string fx)
        {
            ItemDrop.ItemData item=new ItemDrop.ItemData{m_shared=new ItemDrop.ItemData.SharedData{m_itemType=type,m_name="smoke591"},m_stack=1,m_customData=new Dictionary<string,string>()};
            item.m_customData["MR_Ench_Rune"]=rune.ToString();
            if(fx!=null)
            {
                item.m_customData["MR_Ench_Efekt"]=fx;
                item.m_customData["MR_Ench_Poziom"]="2";
                item.m_customData["MR_Ench_Esencja"]="7";
            }
            return item;
        }

        /// <summary>
        /// Same construction as SmokeItem591, differing only in the item name.
        /// </summary>
        private static ItemDrop.ItemData SmokeItem589(ItemDrop.ItemData.ItemType type,int rune,string fx)
        {
            ItemDrop.ItemData item=new ItemDrop.ItemData{m_shared=new ItemDrop.ItemData.SharedData{m_itemType=type,m_name="smoke589"},m_stack=1,m_customData=new Dictionary<string,string>()};
            item.m_customData["MR_Ench_Rune"]=rune.ToString();
            if(fx!=null)
            {
                item.m_customData["MR_Ench_Efekt"]=fx;
                item.m_customData["MR_Ench_Poziom"]="2";
                item.m_customData["MR_Ench_Esencja"]="7";
            }
            return item;
        }

        private static bool IsShape29(MagiaGlyphRecognizer.Shape shape)
        {
            return shape.Id==29;
        }

        /// <summary>
        /// Pours offers from 1.7583 up to 1.7583+6*0.0131 = 1.8369 toward a 1200 cap. The check
        /// fails if PourAccepted ever grants more than was offered. It also fails if the total
        /// stalls below 1190 within 4000 steps (about 670 are needed at these offers).
        /// </summary>
        private static bool PourAcceptedOk()
        {
            bool ok=true;
            float total=0f;
            for(int i=0;i<4000&&total<1190f;i++)
            {
                float offer=1.7583f+i%7*0.0131f;
                float taken=MagiaAltarRules.PourAccepted(total,offer,1200f);
                if(taken>offer)ok=false;
                total+=taken;
            }
            // ReceiptFits must accept 1.7584 against 1.7583, a difference of 0.0001, and reject
            // 2.8 against the same value.
            return ok&&total>=1190f&&MagiaAltarRules.ReceiptFits(1.7584f,1.7583f)&&!MagiaAltarRules.ReceiptFits(2.8f,1.7583f);
        }

        /// <summary>
        /// With tolerance 0.4, the check pins PourAimKeeps at several points. It keeps when both
        /// flags are set. It keeps with the first flag false at a drift of 0.2 (half the
        /// tolerance). It drops at a drift of 0.41. It drops whenever the second flag is false.
        /// </summary>
        private static bool PourAimOk()
        {
            float tol=0.4f;
            return tol>=0.2f&&tol<=1f
                &&MagiaAltarRules.PourAimKeeps(true,true,0f,1f,tol)
                &&MagiaAltarRules.PourAimKeeps(false,true,1f,1f+tol*0.5f,tol)
                &&!MagiaAltarRules.PourAimKeeps(false,true,1f,1f+tol+0.01f,tol)
                &&!MagiaAltarRules.PourAimKeeps(true,false,1f,1.1f,tol);
        }

        private static bool PourLoadOk()
        {
            // The detail string from SelfTest is ignored; only its boolean result counts.
            return MagiaPourLoadRules.SelfTest(out string detail)
                &&MagiaAltarRules.FxLite(true,false)&&!MagiaAltarRules.FxLite(true,true)
                &&MagiaAltarRules.MayClaimNow(false,false)&&!MagiaAltarRules.MayClaimNow(false,true)
                &&DrainListRules.Name("wlew:dlugi")=="Długi wlew E";
        }

        private static bool EnergyFlowOk()
        {
            // WithTestMode must return the base value 2 when its last flag is false, and the test
            // value 11 when it is true.
            return MagiaEnergyFlowRules.SelfTest(out string detail)
                &&MagiaEnergyFlowRules.WithTestMode(2f,true,11f,false)==2f
                &&MagiaEnergyFlowRules.WithTestMode(2f,true,11f,true)==11f;
        }

        private static bool EihwazLightStepOk()
        {
            // The level-4 maximum duration default must be 150 in both the Eihwaz plugin array and
            // the light-step config entry.
            return EihwazLightStepRules.SelfTest(out string detail)
                &&RuneOfEihwazPlugin.DurationMaxL[4]!=null
                &&(float)RuneOfEihwazPlugin.DurationMaxL[4].DefaultValue==150f
                &&MagiaEihwazLightStep.MaxSecondsCfg!=null
                &&(float)MagiaEihwazLightStep.MaxSecondsCfg.DefaultValue==150f;
        }

        /// <summary>
        /// Parameter filter that rejects only a parameter named __result.
        /// </summary>
        private static bool IsNotResultParam(ParameterInfo p)
        {
            return p.Name!="__result";
        }

        private static bool PillarOk()
        {
            return Pillar140Ok();
        }

        private static bool KenazOk()
        {
            return KenazChargedOk();
        }

        private static bool PillarGhostOk()
        {
            // The object sits far from the origin at 9000 on each axis. The check expects a
            // freshly added MagiaPillarPiece not to be counted by CountNear within 1 m.
            GameObject ghost=null;
            try
            {
                ghost=new GameObject("smk_slup_duch");
                ghost.transform.position=new Vector3(9000f,9000f,9000f);
                ghost.AddComponent<MagiaPillarPiece>();
                return MagiaPillarLimit.CountNear(ghost.transform.position,1f)==0;
            }
            catch(Exception e)
            {
                MagiaLog.Site("Smoke.PillarGhost",e);
                return false;
            }
            finally
            {
                // DestroyImmediate runs on both success and failure, so the test object never
                // stays in the scene.
                if(ghost!=null)UnityEngine.Object.DestroyImmediate(ghost);
            }
        }

        private static bool LaguzAimOk()
        {
            Vector3 fwd=Vector3.forward;
            // AimDir must tilt down toward a target below and up toward one above. It must return
            // the forward vector unchanged for a target only about 0.14 m away. Results must have
            // unit length.
            Vector3 down=RuneOfLaguz.LaguzShove.AimDir(Vector3.zero,new Vector3(0f,-5f,10f),fwd);
            Vector3 up=RuneOfLaguz.LaguzShove.AimDir(Vector3.zero,new Vector3(0f,5f,10f),fwd);
            Vector3 close=RuneOfLaguz.LaguzShove.AimDir(Vector3.zero,new Vector3(0f,0.1f,0.1f),fwd);
            return down.y<-0.3f&&up.y>0.3f&&close==fwd&&Mathf.Abs(down.magnitude-1f)<0.001f;
        }

        private static bool KenazPartialScaleOk()
        {
            float cap=9f;
            // PartialScale(6,9) must give 4/6. Then 6*scale equals 4. rest is 0 only while scale
            // stays below 1; a full scale would give 6-9 = -3 and fail.
            float scale=RuneOfKenaz.FireZone.PartialScale(6f,cap);
            float rest=scale<1f?0f:6f-cap;
            // The boundaries are pinned too: an amount of 20 (above the cap of 9) scales fully to
            // 1, and 0 scales to 0.
            return Mathf.Abs(6f*scale-4f)<0.001f&&rest==0f
                &&RuneOfKenaz.FireZone.PartialScale(20f,cap)==1f
                &&RuneOfKenaz.FireZone.PartialScale(0f,cap)==0f;
        }

        private static bool WorldKeyOk()
        {
            try
            {
                // Passes only when a world key can be read as a non-empty string without throwing.
                return !string.IsNullOrEmpty(MagiaEitrProgress.WorldKey());
            }
            catch(Exception e)
            {
                MagiaLog.Site("Smoke.WorldKey",e);
                return false;
            }
        }

        private static bool SiteLogOnceOk()
        {
            int before=MagiaLog.SiteFirsts;
            // Each run gets a fresh site name from the incremented counter, so a name logged in an
            // earlier run cannot already count as seen.
            string site="SMOKE.0.37.53."+(++s_siteRuns580).ToString();
            MagiaLog.Site(site,new Exception("t"));
            MagiaLog.Site(site,new Exception("t"));
            // Two logs at the same new site must raise SiteFirsts by exactly one, proving that
            // only the first occurrence is counted.
            return MagiaLog.SiteFirsts==before+1;
        }

        private static bool KenazDamageOk()
        {
            // With the kenaz_krag rule, the level-4 total must be 52 and the level-1 total 16. The
            // cost at level 4 must be 25.8. All comparisons use a 0.01 tolerance.
            if(Mathf.Abs(MrDamage.Total(MrDamage.Rule("kenaz_krag"),4,RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(4),600f,false)-52f)<0.01f
                &&Mathf.Abs(MrDamage.Total(MrDamage.Rule("kenaz_krag"),1,RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(1),600f,false)-16f)<0.01f
                &&Mathf.Abs(MrDamage.Cost(RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(4),18f,RuneOfKenaz.RuneOfKenazPlugin.EitrPerDamageFor(4))-25.8f)<0.01f)
            {
                // The tool tier set on the packet must carry through to the built hit's
                // m_toolTier.
                return MrEffects.BuildHit(new MrPacket{BurnFire=5.5f,ToolTier=4},Vector3.zero,Vector3.up).m_toolTier==4;
            }
            return false;
        }

        private static bool KenazBookTextOk()
        {
            MagiaBookTextGen.Text text=MagiaBookTextGen.For(MagiaRuneId.Kenaz);
            // A null text is mapped to an empty string, so the Contains calls cannot throw before
            // text!=null is checked.
            string how=text!=null?text.How:"";
            // The Kenaz description must show the level-4 formula, the 45 and 15 caps, and the
            // comma-decimal numbers 1,5 and 0,6. It must have no per-level table and no per-level
            // wording. The same formula must appear in the full book text.
            return text!=null
                &&how.Contains("= 34 + 3%")&&how.Contains("najwyżej 45")&&how.Contains("najwyżej 15")
                &&how.Contains("1,5 raza")&&how.Contains("z puli 0,6")
                &&text.Levels==null&&!how.Contains("poziom")&&!how.Contains("3,5 sekundy")
                &&GrimuarUI.AllBookText().Contains("= 34 + 3%");
        }

        private static bool KenazValuesOk()
        {
            // Pins the Kenaz base numbers: fire 10 and 34, shot fire 4 and 12, and charged impact
            // 15 and 45 for levels 1 and 4. At level 4, DPS times burn seconds plus impact must
            // total about 189, within 0.5.
            return RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(1)==10f
                &&RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(4)==34f
                &&RuneOfKenaz.RuneOfKenazPlugin.ShotFireDamage(1)==4f
                &&RuneOfKenaz.RuneOfKenazPlugin.ShotFireDamage(4)==12f
                &&RuneOfKenaz.RuneOfKenazPlugin.ChargedImpact(4,1f)==45f
                &&RuneOfKenaz.RuneOfKenazPlugin.ChargedImpact(1,1f)==15f
                &&Mathf.Abs(RuneOfKenaz.RuneOfKenazPlugin.ChargedFireDps(4,1f)*RuneOfKenaz.RuneOfKenazPlugin.ChargedFireSeconds(1f)+RuneOfKenaz.RuneOfKenazPlugin.ChargedImpact(4,1f)-189f)<0.5f;
        }

        private static bool ThurisazWallOk()
        {
            // Wall damage pins: 6.2 at level 1 with 40, and 27 and 48 at level 4 with 600 and
            // 5000. Setting the flag drops the 5000 case to 28.
            return Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.WallDamageFor(1,40f,false)-6.2f)<0.01f
                &&Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.WallDamageFor(4,600f,false)-27f)<0.01f
                &&Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.WallDamageFor(4,5000f,false)-48f)<0.01f
                &&Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.WallDamageFor(4,5000f,true)-28f)<0.01f;
        }

        private static bool TiwazBleedOk()
        {
            // Bleed totals must be 1 and 2 for levels 1 and 2 at 40, and 12 at level 4 with 600.
            // At level 4 with 5000 and the flag set, the total must be about 12.6667.
            return Mathf.Abs(RuneOfTiwaz.RuneOfTiwazPlugin.BleedTotal(1,40f,false)-1f)<0.01f
                &&Mathf.Abs(RuneOfTiwaz.RuneOfTiwazPlugin.BleedTotal(2,40f,false)-2f)<0.01f
                &&Mathf.Abs(RuneOfTiwaz.RuneOfTiwazPlugin.BleedTotal(4,600f,false)-12f)<0.01f
                &&Mathf.Abs(RuneOfTiwaz.RuneOfTiwazPlugin.BleedTotal(4,5000f,true)-12.6667f)<0.01f;
        }

        private static bool NaudizDrainOk()
        {
            // Drain totals must be 4.1 at level 1 with 40, 18 at level 4 with 600, and about
            // 15.3333 at level 4 with 5000 and the flag set.
            return Mathf.Abs(RuneOfNaudiz.RuneOfNaudizPlugin.DrainTotal(1,40f,false)-4.1f)<0.01f
                &&Mathf.Abs(RuneOfNaudiz.RuneOfNaudizPlugin.DrainTotal(4,600f,false)-18f)<0.01f
                &&Mathf.Abs(RuneOfNaudiz.RuneOfNaudizPlugin.DrainTotal(4,5000f,true)-15.3333f)<0.01f;
        }

        private static bool IsazDamageOk()
        {
            // Enemy damage must be 12.2 at level 1 with 40, 47 at level 4 with 600, and 48 at
            // level 4 with 5000 and the flag set.
            return Mathf.Abs(RuneOfIsaz.RuneOfIsazPlugin.EnemyDamageFor(1,40f,false)-12.2f)<0.01f
                &&Mathf.Abs(RuneOfIsaz.RuneOfIsazPlugin.EnemyDamageFor(4,600f,false)-47f)<0.01f
                &&Mathf.Abs(RuneOfIsaz.RuneOfIsazPlugin.EnemyDamageFor(4,5000f,true)-48f)<0.01f;
        }

        private static bool ThurisazVolleyOk()
        {
            // The last argument matters: at level 4 with 600, the total is 130 at 1 but 80 at 2.
            return Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.VolleyTotal(1,40f,false,1f)-60.8f)<0.01f
                &&Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.VolleyTotal(4,600f,false,1f)-130f)<0.01f
                &&Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.VolleyTotal(4,5000f,true,1f)-125f)<0.01f
                &&Mathf.Abs(RuneOfThurisaz.RuneOfThurisazPlugin.VolleyTotal(4,600f,false,2f)-80f)<0.01f;
        }

        private static bool DefaultIs115(ConfigEntry<float> entry)
        {
            // A null entry fails rather than throwing. The default is compared with
            // Mathf.Approximately instead of exact float equality.
            return entry!=null&&Mathf.Approximately((float)entry.DefaultValue,1.15f);
        }

        /// <summary>
        /// Predicate that accepts every peer id.
        /// </summary>
        private static bool AnyPeer(long pid)
        {
            return true;
        }

        /// <summary>
        /// Predicate that accepts every item.
        /// </summary>
        private static bool AnyItem(ItemDrop.ItemData item)
        {
            return true;
        }

        private static bool MainTabsOk()
        {
            // The main tab array must hold exactly ten names, with the last three at indices 7 to
            // 9 in this order.
            return GrimuarUI.MainTabNames.Length==10&&GrimuarUI.MainTabNames[7]=="Grafika"&&GrimuarUI.MainTabNames[8]=="Świat"&&GrimuarUI.MainTabNames[9]=="Funkcje";
        }

        private static bool SowiloKeyOk()
        {
            return GrimuarUI.ChargeKey(MagiaRuneId.Light)=="Sowilo";
        }

        private static bool SowiloChargesOk()
        {
            // Sowilo must default to a maximum of three charges.
            return MagiaCharges.DefaultMax("Sowilo")==3;
        }

        private static bool AmuletRowCountOk()
        {
            // The amulet table must list exactly 24 rows, none of them muted.
            return GrimuarUI.AmuletRows().Count==24;
        }

        private static bool AmuletRowsUnmutedOk()
        {
            return GrimuarUI.AmuletRows().FindAll(r=>r.Muted).Count==0;
        }

        private static bool ArmsRowsTextOk()
        {
            // Every row in the arms table must have non-empty text in both columns.
            return GrimuarUI.ArmsRows().TrueForAll(r=>!string.IsNullOrEmpty(r.Text1)&&!string.IsNullOrEmpty(r.Text2));
        }

        private static bool IsazPillarMutedOk()
        {
            // The Isaz row of the pillar table must be flagged muted.
            return GrimuarUI.PillarRows().Find(r=>r.Rune==MagiaRuneId.Isaz).Muted;
        }

        private static bool BindrunesOk()
        {
            return GrimuarUI.BindrunesText(MagiaRuneId.Tiwaz).Contains("Świetlisty Emblemat")&&GrimuarUI.BindrunesText(MagiaRuneId.Light).Contains("Brama Nieba");
        }

        private static bool KenazBindrunesOk()
        {
            return GrimuarUI.BindrunesText(MagiaRuneId.Kenaz).Contains("Mgielny");
        }

        private static bool SowiloScopesOk()
        {
            return GrimuarUI.PassiveScopesText(MagiaRuneId.Light).Contains("światło 14 m");
        }

        private static bool FirstValueIs3(MagiaLevelTable.Row row)
        {
            // Matches a level-table row whose first value is the string "3".
            return row.V[0]=="3";
        }

        private static bool IsHandRingRow(MagiaLevelTable.Row row)
        {
            return row.Label=="Największy krąg z ręki (m)";
        }

        /// <summary>
        /// At 1920x1080 and scale 1, the panel must be at least 1479.5 wide. The left, right and
        /// side columns must run left to right without overlap, and the side column must end inside
        /// the panel. The ring radius in the right column must exceed 150.
        /// </summary>
        private static bool StationLayoutOk()
        {
            MagiaRuneStationPanel.Layout lay=MagiaRuneStationPanel.Compute(1920f,1080f,1f);
            Rect[] buttons=MagiaRuneStationPanel.SideButtons(lay.Side,1f);
            return lay.Panel.width>=1479.5f
                &&!lay.Left.Overlaps(lay.Right)&&!lay.Right.Overlaps(lay.Side)
                &&lay.Left.x<lay.Right.x&&lay.Right.xMax<lay.Side.x&&lay.Side.xMax<=lay.Panel.xMax
                &&!buttons[0].Overlaps(buttons[1])
                &&lay.Side.Contains(buttons[0].min)&&lay.Side.Contains(buttons[1].max-new Vector2(1f,1f))
                &&MagiaRuneStationPanel.RingR(lay.Right,1f)>150f;
        }

        private static bool BindStripOk()
        {
            // Five resolutions, from 1024x768 to 3840x2160, each with 1 to 8 cells. Each cell must
            // be horizontally inside the screen and must not extend below it. Its top must lie in
            // the bottom 15% of the height, and all cells must share one row with no neighbour
            // overlap.
            foreach(Vector2 screen in new[]{new Vector2(1280f,720f),new Vector2(1920f,1080f),new Vector2(2560f,1440f),new Vector2(3840f,2160f),new Vector2(1024f,768f)})
            {
                for(int n=1;n<=8;n++)
                {
                    Rect[] cells=MagiaRuneDraw.BindStripCells(screen.x,screen.y,n,out float scale);
                    if(cells.Length!=n)return false;
                    for(int i=0;i<n;i++)
                    {
                        if(cells[i].x<0f||cells[i].xMax>screen.x||cells[i].yMax>screen.y||cells[i].y<screen.y*0.85f||Mathf.Abs(cells[i].y-cells[0].y)>0.01f)return false;
                        if(i>0&&cells[i].Overlaps(cells[i-1]))return false;
                    }
                }
            }
            return true;
        }

        private static bool StationLayoutScaledOk()
        {
            float[] widths={1024f,1920f,2560f};
            float[] heights={737f,1080f,1440f};
            for(int i=0;i<3;i++)
            {
                // The scale follows height relative to 1080, clamped to 1 to 1.55. So 737 and 1080
                // both use 1, and 1440 uses about 1.333.
                float scale=Mathf.Clamp(heights[i]/1080f,1f,1.55f);
                MagiaRuneStationPanel.Layout lay=MagiaRuneStationPanel.Compute(widths[i],heights[i],scale);
                Rect[] buttons=MagiaRuneStationPanel.SideButtons(lay.Side,scale);
                // The side column may exceed the panel edge by 0.5 to absorb rounding. Beyond
                // that, the right column must stay at least 400 wide and the left at least 380
                // tall. The whole panel must fit the screen width.
                if(lay.Right.width<400f||lay.Left.Overlaps(lay.Right)||lay.Right.Overlaps(lay.Side)
                    ||lay.Side.xMax>lay.Panel.xMax+0.5f||lay.Panel.xMax>widths[i]||lay.Panel.x<0f
                    ||buttons[0].Overlaps(buttons[1])||lay.Left.height<380f)return false;
            }
            return true;
        }

        private static bool BindStripManyOk()
        {
            // Extends the strip check to 14 cells and a short 737 px screen. The bottom-15% rule
            // is dropped here. Up to 12 cells, the reported scale must not shrink below 0.75.
            foreach(Vector2 screen in new[]{new Vector2(1024f,737f),new Vector2(1024f,768f),new Vector2(1280f,720f),new Vector2(1920f,1080f),new Vector2(3840f,2160f)})
            {
                for(int n=1;n<=14;n++)
                {
                    Rect[] cells=MagiaRuneDraw.BindStripCells(screen.x,screen.y,n,out float scale);
                    if(cells.Length!=n)return false;
                    if(n<=12&&scale<0.75f)return false;
                    for(int i=0;i<n;i++)
                    {
                        if(cells[i].x<0f||cells[i].xMax>screen.x||cells[i].yMax>screen.y||Mathf.Abs(cells[i].y-cells[0].y)>0.01f)return false;
                        if(i>0&&cells[i].Overlaps(cells[i-1]))return false;
                    }
                }
            }
            return true;
        }

        private static bool EihwazDurationKeysOk()
        {
            ConfigEntry<float>[] max=RuneOfEihwazPlugin.DurationMaxL;
            // The level-4 config key carries an extra V4 segment compared with the level-3 key.
            // Defaults must rise from 20, through 35 and 50, to 150 for levels 1 to 4.
            return max[4]!=null
                &&max[4].Definition.Key=="CzasMaxV4Poziom4"
                &&Mathf.Approximately((float)max[4].DefaultValue,150f)
                &&Mathf.Approximately((float)max[1].DefaultValue,20f)
                &&Mathf.Approximately((float)max[2].DefaultValue,35f)
                &&Mathf.Approximately((float)max[3].DefaultValue,50f)
                &&max[3].Definition.Key=="CzasMaxPoziom3";
        }

        private static bool AddRulesOk()
        {
            // The checks run inside an immediately invoked lambda. The single & keeps every group
            // evaluated.
            return new Func<bool>(()=>
            {
                // With a 90 capacity, 89 counts as full and 88.5 does not. NewTotal caps 60+90 at
                // 90 and adds normally when below the cap (10+5 gives 15). It leaves 100 unchanged
                // when the current value already exceeds the cap.
                bool ok=MagiaAddRules.IsFull(89f,90f)&&MagiaAddRules.IsFull(90f,90f)&&!MagiaAddRules.IsFull(88.5f,90f)&&!MagiaAddRules.IsFull(0f,90f)
                    &&Mathf.Abs(MagiaAddRules.NewTotal(60f,90f,90f)-90f)<0.001f
                    &&Mathf.Abs(MagiaAddRules.NewTotal(10f,5f,90f)-15f)<0.001f
                    &&Mathf.Abs(MagiaAddRules.NewTotal(100f,5f,90f)-100f)<0.001f
                    &&Mathf.Abs(MagiaAddRules.NewTotal(0f,47.5f,90f)-47.5f)<0.001f;
                // The expected 0.1764706 equals (20-5)/(90-5) = 15/85. The same call gives 1 at 90
                // and 0 at 3, which is below the lower bound of 5.
                float limit=MagiaAddRules.ChargeLimit(5f,90f,20f);
                // UsedCharge must clip a requested charge of 1 to that limit, keep 0.3 when the
                // limit is 90, and give 0 at 2. PaidFraction(120,180,180) must be 1/3, consistent
                // with (180-120)/180. 179.5 gives nearly 0.
                ok=ok&(Mathf.Abs(limit-0.1764706f)<0.001f&&MagiaAddRules.ChargeLimit(5f,90f,90f)==1f&&MagiaAddRules.ChargeLimit(5f,90f,3f)==0f)
                    &(Mathf.Abs(MagiaAddRules.UsedCharge(5f,90f,1f,20f)-limit)<0.001f&&Mathf.Abs(MagiaAddRules.UsedCharge(5f,90f,0.3f,90f)-0.3f)<0.0001f&&MagiaAddRules.UsedCharge(5f,90f,0.5f,2f)==0f)
                    &(Mathf.Abs(MagiaAddRules.PaidFraction(120f,180f,180f)-0.33333334f)<0.001f&&Mathf.Abs(MagiaAddRules.PaidFraction(0f,180f,180f)-1f)<0.001f&&MagiaAddRules.PaidFraction(179.5f,180f,180f)<0.01f);
                float used=MagiaAddRules.UsedCharge(5f,90f,1f,20f);
                // The level-4 Eitr cost must equal base plus per-charge cost times the clipped
                // charge. DurationMaxFor must return the live config Value, not the default.
                return ok&Mathf.Abs(RuneOfEihwazPlugin.EitrCostFor(4,used)-(RuneOfEihwazPlugin.EitrBaseFor(4)+RuneOfEihwazPlugin.EitrChargeFor(4)*used))<0.001f
                    &(RuneOfEihwazPlugin.DurationMaxFor(1)==RuneOfEihwazPlugin.DurationMaxL[1].Value&&RuneOfEihwazPlugin.DurationMaxFor(4)==RuneOfEihwazPlugin.DurationMaxL[4].Value);
            })();
        }

        private static bool MaxStackOk()
        {
            MagiaMaxStack stack=new MagiaMaxStack();
            // Entries are (value, duration, start): 4 lasting 1.2 from 0, and 2 lasting 2.2 from
            // 0.5.
            stack.Add(4f,1.2f,0f);
            stack.Add(2f,2.2f,0.5f);
            // At 0.6 the larger live value 4 wins, and the longest remaining time is 0.5+2.2-0.6 =
            // 2.1. At 1.3 the first entry has ended (it ran to 1.2), so the value drops to 2.
            bool ok=Mathf.Abs(stack.Value(0.6f)-4f)<0.001f&&Mathf.Abs(stack.Remain(0.6f)-2.1f)<0.001f&&Mathf.Abs(stack.Value(1.3f)-2f)<0.001f;
            // The second Configure call must not lower the live healing (4) or stamina (1) rates.
            // It must extend the lifetime to about 2.2.
            RuneOfHealing.SE_BerkanoBless bless=ScriptableObject.CreateInstance<RuneOfHealing.SE_BerkanoBless>();
            try
            {
                bless.Configure(4f,1f,1.2f);
                bless.Configure(2f,0f,2.2f);
                ok&=Mathf.Abs(bless.HpsLive-4f)<0.001f&&Mathf.Abs(bless.SpsLive-1f)<0.001f&&bless.m_ttl>=2.19f;
            }
            finally
            {
                // Objects made by ScriptableObject.CreateInstance persist until destroyed, so the
                // test instance is removed explicitly even when an assertion throws.
                UnityEngine.Object.DestroyImmediate(bless);
            }
            return ok;
        }
    }
}
