/*
 * Lists six summon kinds as an int enum numbered from zero, Neck 0 through Bat 5.
 */
using HarmonyLib;
using UnityEngine;

namespace RuneOfAlgiz
{
    public enum SummonKind { Neck, Boar, Wolf, Hatchling, Golem, Bat }
}
