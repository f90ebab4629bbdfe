/*
 * Lists six summon kinds as an enum whose members take default integer values 0 (Skeleton) through
 * 5 (Ulv).
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace RuneOfDanceMacabre
{
    public enum SummonKind
    {
        Skeleton,
        Archer,
        Draugr,
        Wraith,
        Ghost,
        Ulv
    }
}
