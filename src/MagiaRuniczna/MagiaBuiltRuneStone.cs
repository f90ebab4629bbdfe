/*
 * Declares an empty Unity component: with no fields or methods, attaching it adds no behaviour of
 * its own.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;
using Object = UnityEngine.Object;
namespace MagiaRuniczna
{
    public class MagiaBuiltRuneStone : MonoBehaviour
    {
    }
}
