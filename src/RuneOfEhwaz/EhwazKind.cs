/*
 * Groups six fields for one kind in a mutable struct; copies are independent, and unset fields
 * default to null, zero or false.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;
using static UnityEngine.Object;

namespace RuneOfEhwaz;

internal struct EhwazKind
{
    public string Key;
    public string Name;
    public float BaseHealth;
    public float CustomPrice;
    public int MinLevel;
    public bool Immune;
}
