/*
 * Holds each rune's default limit on how many objects one player may own at once, with Polish and
 * English group and object labels. Default finds a rune in Table and returns 0 for any rune not
 * listed. Clamp forces a value into 1..8. BindSingle creates a BepInEx config entry seeded with
 * the default and restricted to that range, and can carry old per-level keys over. SelfTest checks
 * the table and both helpers against fixed values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wspólna tabela limitów obiektów na gracza (1/2/3/4/6, 0 = bez limitu).
    internal static class MagiaObjectLimits
    {
        internal const string GroupPersonal = "obszar osobisty";
        internal const string GroupUtility = "użytkowe";
        internal const string GroupLightTravel = "światło i podróż";
        internal const string GroupCombat = "bojowe i woda";
        internal const string GroupCrops = "uprawy";

        internal const int MinLimit = 1;
        /// <summary>
        /// Bounds shared by Clamp and by the AcceptableValueRange in BindSingle.
        /// </summary>
        internal const int MaxLimit = 8;

        /// <summary>
        /// One table entry; a Max of 0 means no limit.
        /// </summary>
        internal sealed class Row
        {
            internal MagiaRuneId Id;
            internal int Max;
            internal string Group;
            internal string GroupEn;
            internal string What;
            internal string WhatEn;
        }

        /// <summary>
        /// Entry order matters: SelfTest compares each Max with its expected value by index.
        /// </summary>
        internal static readonly Row[] Table = new Row[]
        {
R(MagiaRuneId.Wunjo,1,GroupPersonal,"personal area","krąg spokoju","calm circle"),
R(MagiaRuneId.Shelter,1,GroupPersonal,"personal area","bańka Othala","Othala bubble"),
R(MagiaRuneId.Pertho,1,GroupPersonal,"personal area","znak odrodzenia","rebirth sign"),
R(MagiaRuneId.Berkano,2,GroupUtility,"utility","krąg leczenia","healing circle"),
R(MagiaRuneId.Fehu,2,GroupUtility,"utility","krąg pracy","work circle"),
R(MagiaRuneId.Ingwaz,2,GroupUtility,"utility","znak warsztatu","workshop sign"),
R(MagiaRuneId.Dagaz,2,GroupUtility,"utility","krąg przejrzystości","clarity circle"),
R(MagiaRuneId.Gebo,2,GroupUtility,"utility","znak wymiany","exchange sign"),
R(MagiaRuneId.Light,0,GroupLightTravel,"light and travel","kula światła","light orb"),
R(MagiaRuneId.Raidho,3,GroupLightTravel,"light and travel","kotwica (portal)","anchor (portal)"),
R(MagiaRuneId.Kenaz,4,GroupCombat,"combat and water","krąg ognia","fire circle"),
R(MagiaRuneId.Tiwaz,4,GroupCombat,"combat and water","krąg pieczęci","seal circle"),
R(MagiaRuneId.Thurisaz,4,GroupCombat,"combat and water","ściana kolców","thorn wall"),
R(MagiaRuneId.Laguz,4,GroupCombat,"combat and water","znak wody","water sign"),
R(MagiaRuneId.Jeran,6,GroupCrops,"crops","krąg wzrostu","growth circle"),
        };

        internal const string CircleKey="MaksKregowV3";
        internal const string AnchorKey="LimitKotwicV3";
        private static Row R(MagiaRuneId id,int max,string g,string gEn,string what,string whatEn)
        {
            return new Row{Id=id,Max=max,Group=g,GroupEn=gEn,What=what,WhatEn=whatEn};
        }

        internal static int Default(MagiaRuneId id)
        {
            foreach(Row r in Table)
            {
                if(r.Id==id)
                {
                    return r.Max;
                }
            }
            // A rune absent from the table, such as Isaz, gets 0, the same value as "no limit".
            return 0;
        }

        internal static int Clamp(int v,int def)
        {
            if(v<MinLimit)
            {
                // Below 1, the caller's default is used, or 1 when that default is 0 or less:
                // Clamp(0,2)=2 and Clamp(0,0)=1.
                return def<=0?MinLimit:def;
            }
            // Clamp(99,2)=8 and Clamp(3,2)=3.
            return v>MaxLimit?MaxLimit:v;
        }

        internal static BepInEx.Configuration.ConfigEntry<int> BindSingle(BepInEx.Configuration.ConfigFile cfg,string section,string key,MagiaRuneId id,string what,string oldPrefix,object attrs)
        {
            // The description embeds the rune's default and notes that each object adds 0.5 Y/s to
            // the flow.
            ConfigEntry<int> a=cfg.Bind<int>(section,key,Default(id),new ConfigDescription("0.40.599: limit – ile "+what+" może mieć jeden gracz naraz (wspólna tabela limitów obiektów, domyślnie "+Default(id)+"). Każdy obiekt obciąża przepływ 0,5 Y/s.",(AcceptableValueBase)new AcceptableValueRange<int>(MinLimit,MaxLimit),attrs));
            if(!string.IsNullOrEmpty(oldPrefix))
            {
                // With a prefix given, the old key oldPrefix+"4" is passed to Rename together with
                // the new entry, and keys oldPrefix+"1" to "3" are passed to Drop.
                MagiaConfigCleanup.Rename(cfg,a,oldPrefix+"4");
                MagiaConfigCleanup.Drop(cfg,new string[]{oldPrefix+"1",oldPrefix+"2",oldPrefix+"3"},"dawne limity poziomów "+oldPrefix+"1–3");
            }
            return a;
        }

        internal static bool SelfTest(out string detail)
        {
            // Expected Max values in Table order, Wunjo through Jeran.
            int[] expected={1,1,1,2,2,2,2,2,0,3,4,4,4,4,6};
            bool ok=Table.Length==expected.Length;
            for(int i=0;ok&&i<Table.Length;i++)
            {
                ok=Table[i].Max==expected[i];
            }
            // Also checks the lookups, including Isaz, which is missing from the table, and all
            // three Clamp branches.
            ok&=Default(MagiaRuneId.Jeran)==6&&Default(MagiaRuneId.Isaz)==0&&Default(MagiaRuneId.Light)==0&&Default(MagiaRuneId.Thurisaz)==4&&Clamp(0,2)==2&&Clamp(99,2)==MaxLimit&&Clamp(3,2)==3;
            detail=ok?"jedna tabela limitów 1/2/3/4/6 (Sowilo 0=bez limitu) ("+Table.Length+" run)":"tabela limitów";
            return ok;
        }
    }
}
