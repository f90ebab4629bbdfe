/*
 * Rule functions and defaults for a timed damage bonus, extra-loot targets, building protection
 * and health, fire and lava damage cuts, and healing targets, all as plain static functions with
 * no shared state. Times are doubles, so a mark is an end time compared with the current time. The
 * damage bonus is meant to be added into a sum of other bonuses through MagiaRules593.StackMul, as
 * the self-test shows. SelfTest checks sample cases and names the first failing group in detail.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;

namespace MagiaRuniczna
{
    // v5.9.5: trzy mechaniki.
    // 1) Dagaz broń: Brzask, premia obrażeń na 10 s.
    // 2) Jera: szansa na dodatkowy łup zwierzęcia i narzędzia.
    // 3) Ingwaz zbroja: procent wytrzymałości.
    internal static class MagiaRules595
    {
        internal const float DefaultDawnBonus=0.15f,DefaultDawnBoss=0.05f,DefaultDawnSeconds=10f;
        internal const float DawnSecondsMax=60f;
        internal const string DawnBonusKey="DagazBronBrzaskProcentV1",DawnBossKey="DagazBronBrzaskBossProcentV1",DawnSecondsKey="DagazBronBrzaskSekundyV1",ZDawn="mr_dagaz_brzask_do";
        internal const string DawnSE="MR_Brzask";
        internal const float DefaultHuntChance=0.35f,DefaultHarvestChance=0.25f;
        internal const string HuntKey="JeraBronLowySzansaProcentV1",HarvestKey="JeraNarzedziePlonSzansaProcentV1";
        internal const float DefaultBuildHp=0.20f,BuildHpMax=1f;
        internal const string BuildHpKey="IngwazZbrojaWytrzymaloscProcentV1",ZBuildMul="mr_ingwaz_wytrzymalosc";
        internal const int HitImpact=11,HitTree=13,HitStructural=15,HitAshOcean=21,HitLava=22;
        internal const float DefaultFireCut=0.7f, DefaultLavaCut=0.7f;
        internal const string FireKey="KenazZbrojaOgienProcentV1", LavaKey="KenazZbrojaLawaProcentV1";
        internal const bool StoreRemoved=true;

        internal static float DawnAdd(bool marked, bool enchantedWeapon, bool boss,
            float bonus, float bossBonus)
        {
            // No bonus unless the target is marked and the weapon is enchanted; a negative config
            // value is raised to 0.
            if (!marked || !enchantedWeapon) return 0f;
            return Math.Max(0f, boss ? bossBonus : bonus);
        }
        /// <summary>
        /// The comparison is strict, so at the exact end time the mark is already gone.
        /// </summary>
        internal static bool DawnMarked(double until, double now) { return until > now; }
        internal static double DawnUntil(double now, float seconds)
        {
            // Negative seconds are treated as 0, so the end time is never before now.
            return now + Math.Max(0f, seconds);
        }
        internal static bool HuntTarget(bool animal, bool boss) { return animal && !boss; }
        internal static bool BuilderBlocks(int hitType, bool attackerIsCharacter)
        {
            // Only hits that do not come from a character and are of the tree, structural or
            // impact types are blocked.
            return !attackerIsCharacter && (hitType==HitTree || hitType==HitStructural || hitType==HitImpact);
        }
        /// <summary>
        /// The multiplier is floored at 1, so health can be raised but never lowered.
        /// </summary>
        internal static float BuildHealth(float hp, float mul) { return hp * Math.Max(1f,mul); }
        /// <summary>
        /// The share is clamped to 0..1, giving a multiplier from 1 to 2: the 0.20 default turns
        /// 400 into 480.
        /// </summary>
        internal static float BuildMul(float share) { return 1f + Math.Max(0f,Math.Min(BuildHpMax,share)); }
        internal static bool LavaHit(int hitType) { return hitType==HitLava || hitType==HitAshOcean; }
        internal static float Cut(float dmg, float cut)
        { return dmg * (1f-Math.Max(0f,Math.Min(1f,cut))); }
        internal static bool HealTarget(bool player,bool dead,bool enemyOfCaster,bool boss)
        {
            // Dead targets are never healed; living players always are, even enemies or bosses,
            // while other creatures need to be neither an enemy of the caster nor a boss.
            return !dead && (player || (!enemyOfCaster && !boss));
        }

        // spójność
        internal static bool SelfTest(out string detail)
        {
            Func<float,float,bool> near = (a,b) => Math.Abs(a-b) < 1e-4f;
            if (!near(DawnAdd(true,true,false,DefaultDawnBonus,DefaultDawnBoss),DefaultDawnBonus)
                || !near(DawnAdd(true,true,true,DefaultDawnBonus,DefaultDawnBoss),DefaultDawnBoss)
                || DawnAdd(false,true,false,DefaultDawnBonus,DefaultDawnBoss)!=0f
                || DawnAdd(true,false,false,DefaultDawnBonus,DefaultDawnBoss)!=0f) { detail="Brzask +15% / boss +5% tylko zaklęta broń"; return false; }
            if (!DawnMarked(DawnUntil(100,DefaultDawnSeconds),109.9)
                || DawnMarked(DawnUntil(100,DefaultDawnSeconds),110.1)) { detail="Brzask 10 s"; return false; }
            // With the bonus already at 0.15 + 0.15 = 0.30, adding 0.25 gives 1.3 × (1.55 / 1.3) =
            // 1.55, so the three bonuses add up.
            if (!near(1.3f * MagiaRules593.StackMul(DefaultDawnBonus + DawnAdd(true,true,false,DefaultDawnBonus,DefaultDawnBoss),0.25f),1.55f))
            { detail="Brzask dodaje się do premii"; return false; }
            if (!HuntTarget(true,false) || HuntTarget(true,true) || HuntTarget(false,false)) { detail="Łowy: zwierzę, nie boss"; return false; }
            if (!BuilderBlocks(HitTree,false) || !BuilderBlocks(HitStructural,false) || !BuilderBlocks(HitImpact,false) || BuilderBlocks(HitTree,true) || BuilderBlocks(0,false)) { detail="Budowniczy: drzewo, budowla, upadek przedmiotu"; return false; }
            if (!near(BuildHealth(400f,BuildMul(DefaultBuildHp)),400f+400f*DefaultBuildHp) || !near(BuildMul(-1f),1f) || !near(BuildMul(5f),2f)) { detail="Budowniczy +20% wytrzymałości"; return false; }
            if (!LavaHit(HitLava) || !LavaHit(HitAshOcean) || LavaHit(HitTree)) { detail="lawa"; return false; }
            if (!near(Cut(30f,0.7f),9f) || !near(Cut(100f,0.7f),30f) || !near(Cut(10f,2f),0f)) { detail="Kenaz −70%"; return false; }
            if (!HealTarget(true,false,true,true) || !HealTarget(false,false,false,false)
                || HealTarget(false,false,true,false) || HealTarget(false,false,false,true)
                || HealTarget(true,true,false,false)) { detail="Berkano: nie-wrogie stworzenia, nie bossy"; return false; }
            detail="Brzask +15%/boss +5% na 10 s (zaklęta broń, suma premii), Łowy 35% (nie boss), Plon 25% (narzędzie), Budowniczy (drzewo/budowla/upadek 0, +20% wytrzymałości), Kenaz ogień i lawa −70%, Spichrz usunięty, Berkano leczy nie-wrogie stworzenia (nie bossy)";
            return true;
        }
    }
}
